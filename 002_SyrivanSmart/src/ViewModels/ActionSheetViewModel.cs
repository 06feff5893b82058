/*
 * Carries an action sheet's title, cancel, destructive and button labels, and exposes a task that
 * completes with whatever string OnCompleted receives, so a caller can await the user's choice.
 */
using System.Threading.Tasks;
using Syrivan.Smart.Common;

namespace Syrivan.Smart.ViewModels
{
    public class ActionSheetViewModel : ViewModelBase
    {
        public string Title { get; set; }
        public string Cancel { get; set; }
        public string Destruction { get; set; }
        public string[] Buttons { get; set; }

        private TaskCompletionSource<string> actionSheetTcs;

        public ActionSheetViewModel()
        {
            actionSheetTcs = new TaskCompletionSource<string>();
        }

        public void OnCompleted(string result)
        {
            // Only the first call sets the result; later calls are ignored.
            actionSheetTcs.TrySetResult(result);
        }

        public Task<string> Task => actionSheetTcs.Task;
    }
}
