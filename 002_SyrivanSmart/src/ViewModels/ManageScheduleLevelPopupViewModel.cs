/*
 * Backs a popup for picking a level: Task completes with true when SetCommand runs and is
 * cancelled by CancelCommand, so a caller can await the choice and then read Level.
 */
using Syrivan.Smart.Common;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Syrivan.Smart.ViewModels
{
    public class ManageScheduleLevelPopupViewModel : ViewModelBase
    {
        private byte level;
        public byte Level
        {
            get { return level; }
            set { SetProperty(ref level, value); }
        }

        public void OnAppearing()
        {
        }

        /// <summary>
        /// One completion source serves the popup's whole lifetime; TrySet calls make repeated taps
        /// after the first outcome do nothing instead of throwing.
        /// </summary>
        TaskCompletionSource<bool> setTcs = new TaskCompletionSource<bool>();

        public Task<bool> Task
        {
            get { return setTcs.Task; }
        }

        public Command CancelCommand
        {
            get
            {
                return new Command(() =>
                {
                    // Awaiting Task after this throws TaskCanceledException.
                    setTcs.TrySetCanceled();
                });
            }
        }

        public Command SetCommand
        {
            get
            {
                return new Command(() =>
                {
                    setTcs.TrySetResult(true);
                    Close();
                });
            }
        }
    }
}
