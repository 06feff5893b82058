/*
 * Holds the title, message and optional cancellation source for a busy popup; the title starts as
 * a localized processing string.
 */
using System.Text;
using System.Threading;
using Syrivan.Smart.Common;
using Xamarin.Forms;

namespace Syrivan.Smart.ViewModels
{
    public class BusyPopupViewModel : ViewModelBase
    {
        public BusyPopupViewModel()
        {
        }

        public BusyPopupViewModel(string message) : this(message, null)
        {

        }

        public BusyPopupViewModel(string message, CancellationTokenSource cts)
        {
            Message = message;
            // Passing a CancellationTokenSource makes the popup abortable: IsAbortable becomes
            // true and CancelCommand cancels that source, signalling any operation that observes
            // its token.
            AbortCancellationTokenSource = cts;
        }

        public Command CancelCommand => new Command(() =>
        {
            AbortCancellationTokenSource.Cancel();
        });

        private string title = Localization.Translator.GetString("PopupTitleProcessing");
        public string Title
        {
            get => title;
            set => SetProperty(ref title, value);
        }
        private string message;
        public string Message
        {
            get => message;
            set => SetProperty(ref message, value);
        }

        public CancellationTokenSource AbortCancellationTokenSource { get; set; }
        /// <summary>
        /// Only nullness is tested; a source assigned later counts on the next read, though no
        /// change notification is raised.
        /// </summary>
        public bool IsAbortable => AbortCancellationTokenSource != null;
    }
}
