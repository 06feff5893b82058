using Syrivan.Smart.Localization;
using Syrivan.Smart.ViewModels;
using Syrivan.Smart.Views;
using Rg.Plugins.Popup.Services;
using System.Threading.Tasks;

namespace Syrivan.Smart.Services
{
    /// <summary>
    /// Provides native alert popup.
    /// </summary>
    public static class AlertService
    {
        /// <summary>
        /// Displays an OK alert.
        /// </summary>
        /// <param name="title">Alert title.</param>
        /// <param name="message">Alert text.</param>
        /// <returns></returns>
        public static async Task DisplayOkAsync(string title, string message)
        {
            // Null cancel text leaves only the OK button.
            await DisplayAsync(title, message, null, false, null, null, Translator.GetString("ButtonOk"));
        }

        /// <summary>
        /// Displays an OK alert that disappears after the specified number of seconds.
        /// </summary>
        /// <param name="title">Alert title.</param>
        /// <param name="message">Alert text.</param>
        /// <param name="timeout">Timeout in seconds.</param>
        /// <returns></returns>
        public static async Task DisplayOkWithTimeoutAsync(string title, string message, int timeout)
        {
            // Timeout is given in seconds.
            await DisplayAsync(title, message, null, false, timeout, null, Translator.GetString("ButtonOk"));
        }

        /// <summary>
        /// Displays a YesNo alert.
        /// </summary>
        /// <param name="title">Alert title.</param>
        /// <param name="message">Alert text.</param>
        /// <returns></returns>
        public static async Task<bool> DisplayYesNoAsync(string title, string message)
        {
            // Only an explicit Accept counts as yes; any other result, a timeout included, is
            // treated as no.
            return await DisplayAsync(title, message, null, false, null, Translator.GetString("ButtonNo"), Translator.GetString("ButtonYes")) == AlertPopupResult.Accept;
        }

        /// <summary>
        /// Displays a CheckBox YesNo alert.
        /// </summary>
        /// <param name="title">Alert title.</param>
        /// <param name="message">Alert text.</param>
        /// <param name="checkBoxText">CheckBox label text.</param>
        /// <param name="checkBoxValue">CheckBox initial value.</param>
        /// <returns></returns>
        public static async Task<AlertPopupResult> DisplayCheckBoxYesNoAsync(string title, string message, string checkBoxText, bool checkBoxValue)
        {
            // The caller gets the full result, so it can also read the checkbox state from the
            // view model.
            return await DisplayAsync(title, message, checkBoxText, checkBoxValue, null, Translator.GetString("ButtonNo"), Translator.GetString("ButtonYes"));
        }

        /// <summary>
        /// Shows the popup and waits for the user's answer, not just for the popup to open.
        /// </summary>
        public static async Task<AlertPopupResult> DisplayAsync(string title, string message, string checkBoxText, bool checkBoxValue, int? timeout, string cancel, string accept)
        {
            AlertPopupViewModel viewModel = new AlertPopupViewModel
            {
                Title = title,
                Message = message,
                CheckBoxText = checkBoxText,
                CheckBoxValue = checkBoxValue,
                Timeout = timeout,
                Cancel = cancel,
                Accept = accept
            };

            AlertPopupPage page = new AlertPopupPage(viewModel);

            // Pushing returns once the popup is shown; the answer comes from the view model's
            // task.
            await PopupNavigation.Instance.PushAsync(page, true);

            return await viewModel.Task;
        }
    }
}
