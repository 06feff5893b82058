/*
 * Shows the schedule level popup behind a brief busy popup and returns the bool that the popup's
 * view model produces.
 */
using Syrivan.Smart.Views;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Services;

namespace Syrivan.Smart.ViewModels
{
    class SchedulePopupHelper
    {
        public static async Task<bool> ShowAsync(ManageScheduleLevelPopupViewModel viewModel, bool animate = true)
        {
            var busyPopup = new BusyPopupPage(new BusyPopupViewModel(Localization.Translator.GetString("StatusMessageLoading")));
            // The busy popup is pushed without animation before the schedule page is built, so it
            // covers the time spent constructing that page.
            await PopupNavigation.Instance.PushAsync(busyPopup, false);

            var page = new ManageScheduleLevelPopupPage(viewModel);
            await PopupNavigation.Instance.PushAsync(page, animate);

            // Removed by reference once the schedule page is on top, leaving that page shown.
            await PopupNavigation.Instance.RemovePageAsync(busyPopup, false);

            // Waits until the view model completes its Task; the popup is already showing at this
            // point.
            return await viewModel.Task;
        }
    }
}
