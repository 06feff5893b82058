/*
 * Shows the schedule level editor behind a busy popup and hands back the bool the view model's
 * Task produces once the editor closes.
 */
using Syrivan.Smart.Localization;
using Syrivan.Smart.ViewModels;
using Syrivan.Smart.Views;
using Rg.Plugins.Popup.Services;
using System.Text;
using System.Threading.Tasks;

namespace Syrivan.Smart.Helpers
{
    public static class SchedulePopupHelper
    {
        public async static Task<bool> ShowAsync(
            ManageScheduleLevelPopupViewModel viewModel, bool animate = true)
        {
            // Wait until the page is ready.
            var busyPopup = new BusyPopupPage(new BusyPopupViewModel(
                Translator.GetString("StatusMessageLoading")));

            await PopupNavigation.Instance.PushAsync(busyPopup, false);

            ManageScheduleLevelPopupPage popup = new ManageScheduleLevelPopupPage(viewModel);
            await PopupNavigation.Instance.PushAsync(popup, animate);

            // Removing the busy popup only after the editor push keeps the loading message on
            // screen while the editor page is constructed and pushed.
            await PopupNavigation.Instance.RemovePageAsync(busyPopup, false);

            return await viewModel.Task;
        }
    }
}
