/*
 * Shows a native action sheet from any code by sending an ActionSheetViewModel through
 * MessagingCenter to a page that called Subscribe. That page displays the sheet and passes the
 * chosen button text to OnCompleted, while DisplayAsync awaits the view model's Task. If no page
 * has subscribed, nothing calls OnCompleted for the sent view model.
 */
using Syrivan.Smart.ViewModels;
using Xamarin.Forms;

namespace Syrivan.Smart.Services
{
    /// <summary>
    /// Provides native action sheet interface.
    /// </summary>
    public class ActionSheetService
    {
        private const string MessageName = "DisplayActionSheet";

        /// <summary>
        /// Attaches the action sheet service to a page.
        /// </summary>
        /// <param name="page">Source page.</param>
        public static void Subscribe(Page page)
        {
            // Passing Application.Current as the source filter means only messages sent by the
            // application object reach this handler, which matches the sender used in
            // DisplayAsync.
            MessagingCenter.Subscribe<Application, ActionSheetViewModel>(page, MessageName, async (sender, message) =>
            {
                string result = string.Empty;

                result = await page.DisplayActionSheet(message.Title, message.Cancel, message.Destruction, message.Buttons);
                message.OnCompleted(result);
            }, Application.Current);
        }

        public static async System.Threading.Tasks.Task<string> DisplayAsync(string title, string cancel, string destruction, params string[] buttons)
        {
            ActionSheetViewModel viewModel = new ActionSheetViewModel
            {
                Title = title,
                Cancel = cancel,
                Destruction = destruction,
                Buttons = buttons
            };

            MessagingCenter.Send(Application.Current, MessageName, viewModel);

            return await viewModel.Task;
        }
    }
}
