/*
 * Shows the password input popup and returns the text produced by the view model's Task once the
 * user finishes. The two entry points differ only in the view model settings they pass.
 */
using Syrivan.Smart.ViewModels;
using Syrivan.Smart.Views;
using Rg.Plugins.Popup.Services;
using System.Threading.Tasks;

namespace Syrivan.Smart.Helpers
{
    public static class PasswordInputPopupHelper
    {
        /// <summary>
        /// Single entry without a confirmation field, where an empty password is not accepted.
        /// </summary>
        public async static Task<string> ShowSingleAsync(
            string title, string message, string doneName)
        {
            PasswordInputPopupViewModel viewModel = new PasswordInputPopupViewModel()
            {
                Title = title,
                Message = message,
                IsConfirmationEnabled = false,
                DoneName = doneName,
                IsEmptyAllowed = false
            };

            PasswordInputPopupPage popup = new PasswordInputPopupPage(viewModel);
            await PopupNavigation.Instance.PushAsync(popup, true);
            // Awaiting the push first means the page is on screen before the caller starts waiting
            // for the answer.
            return await viewModel.Task;
        }

        /// <summary>
        /// Entry with confirmation, where an empty password is allowed, unlike ShowSingleAsync.
        /// </summary>
        public async static Task<string> ShowDoubleAsync(
            string title, string message, string doneName)
        {
            PasswordInputPopupViewModel viewModel = new PasswordInputPopupViewModel()
            {
                Title = title,
                Message = message,
                IsConfirmationEnabled = true,
                DoneName = doneName,
                IsEmptyAllowed = true
            };

            PasswordInputPopupPage popup = new PasswordInputPopupPage(viewModel);
            await PopupNavigation.Instance.PushAsync(popup, true);
            return await viewModel.Task;
        }
    }
}
