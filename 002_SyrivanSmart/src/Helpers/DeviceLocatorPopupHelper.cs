/*
 * Pushes the device locator popup either for viewing only or for picking a device, setting the
 * view model's IsSelectable flag before the page is created.
 */
using Syrivan.Smart.ViewModels;
using Syrivan.Smart.Views;
using Syrivan.Zdb.Models;
using Rg.Plugins.Popup.Services;
using System.Threading.Tasks;

namespace Syrivan.Smart.Helpers
{
    public static class DeviceLocatorPopupHelper
    {
        public static async Task ShowAsync(DeviceLocatorPopupViewModel viewModel, bool animate = true)
        {
            viewModel.IsSelectable = false;
            await PopupNavigation.Instance.PushAsync(new DeviceLocatorPopupPage(viewModel), animate);
        }

        public static Task<ZdbDevice> ShowSelectableAsync(DeviceLocatorPopupViewModel viewModel, bool animate = true)
        {
            viewModel.IsSelectable = true;
            PopupNavigation.Instance.PushAsync(new DeviceLocatorPopupPage(viewModel), animate);
            // Callers get the view model's SelectTask, so they wait for the device choice rather
            // than for the push to finish.
            return viewModel.SelectTask;
        }
    }
}
