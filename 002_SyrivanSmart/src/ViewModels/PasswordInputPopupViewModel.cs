using System.Threading.Tasks;
using Syrivan.Smart.Common;
using Syrivan.Smart.Localization;
using Syrivan.Smart.Models;
using Syrivan.Smart.Services;
using Xamarin.Forms;

namespace Syrivan.Smart.ViewModels
{
    /// <summary>
    /// Holds the state of a password entry popup and exposes the user's answer as Task. DoneCommand
    /// checks that the confirmation matches when IsConfirmationEnabled is set, then that the
    /// password is not empty unless IsEmptyAllowed is set. Only then does it complete Task with the
    /// password and close the popup. CancelCommand cancels Task instead. Each instance has one
    /// completion source, so it serves a single showing of the popup.
    /// </summary>
    public class PasswordInputPopupViewModel : ViewModelBase
    {
        string title;
        public string Title { get => title; set => SetProperty(ref title, value); }

        string message;
        public string Message { get => message; set => SetProperty(ref message, value); }

        TaskCompletionSource<string> doneTcs = new TaskCompletionSource<string>();
        public Command CancelCommand
        {
            get
            {
                return new Command(() =>
                {
                    // Only cancels the task; Close is not called here.
                    doneTcs.TrySetCanceled();
                });
            }
        }

        bool isConfirmationEnabled;
        public bool IsConfirmationEnabled { get => isConfirmationEnabled; set => SetProperty(ref isConfirmationEnabled, value); }

        /// <summary>
        /// Default button caption; callers can replace it through DoneName.
        /// </summary>
        string doneName = Translator.GetString("ButtonSignIn");
        public string DoneName { get => doneName; set => SetProperty(ref doneName, value); }

        /// <summary>
        /// Starts empty rather than null, so the match check and the emptiness check work before
        /// any input.
        /// </summary>
        string password = string.Empty;
        public string Password { get => password; set => SetProperty(ref password, value); }

        string passwordConfirm = string.Empty;
        public string PasswordConfirm { get => passwordConfirm; set => SetProperty(ref passwordConfirm, value); }

        public bool IsEmptyAllowed { get; set; } = false;

        public Command DoneCommand
        {
            get
            {
                return new Command(async () =>
                {
                    // The match check runs before the emptiness check. For example, with
                    // confirmation on, empty password and empty confirm pass this check, then fail
                    // the next one unless IsEmptyAllowed is set.
                    if (isConfirmationEnabled && password != passwordConfirm)
                    {
                        await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleWarning"), Translator.GetString("AlertMessagePasswordDoesNotMatchConfirmPassword"));
                        return;
                    }
                    if (!IsEmptyAllowed && string.IsNullOrEmpty(password))
                    {
                        await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleWarning"), Translator.GetString("AlertMessagePasswordCannotBeEmpty"));
                        return;
                    }
                    // TrySetResult ignores later calls once the task has completed or been
                    // cancelled.
                    doneTcs.TrySetResult(Password);
                    Close();
                });
            }
        }

        /// <summary>
        /// Completes with the entered password, or ends cancelled after CancelCommand.
        /// </summary>
        public Task<string> Task => doneTcs.Task;
    }
}
