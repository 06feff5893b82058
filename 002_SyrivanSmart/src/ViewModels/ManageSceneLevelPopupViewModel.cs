/*
 * Backs a popup that picks a byte level from 0 to 255 and reports the outcome through Task.
 * SetCommand completes it with true and closes the popup, and CancelCommand cancels it, so an
 * awaiting caller gets a TaskCanceledException.
 */
using System.Threading.Tasks;
using Syrivan.Smart.Common;
using Syrivan.Smart.Localization;
using Syrivan.Smart.Services;
using Xamarin.Forms;

namespace Syrivan.Smart.ViewModels
{
    public class ManageSceneLevelPopupViewModel : Common.ViewModelBase
    {
        /// <summary>
        /// A completion source finishes only once, so whichever command runs first decides the
        /// result.
        /// </summary>
        TaskCompletionSource<bool> setTcs = new TaskCompletionSource<bool>();

        byte level;
        public byte Level
        {
            get => level;
            set => SetProperty(ref level, value);
        }

        public void OnAppearing()
        {
        }

        public Command CancelCommand => new Command(() =>
        {
            setTcs.TrySetCanceled();
        });
        public Command SetCommand => new Command(() =>
        {
            setTcs.TrySetResult(true);
            Close();
        });
        public Task<bool> Task => setTcs.Task;
    }
}
