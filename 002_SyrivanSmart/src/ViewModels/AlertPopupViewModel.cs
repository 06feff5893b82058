/*
 * Backs an alert popup whose outcome is awaited through Task, resolved as Cancel, Accept or
 * AcceptChecked by the two commands. Optional parts are switched by nulls: a null Cancel shows
 * only the accept button, and a null CheckBoxText hides the checkbox. When Timeout has a value as
 * OnAppearing runs, a one-second countdown starts, shows in AcceptString and accepts automatically
 * at zero.
 */
using System;
using System.Threading.Tasks;
using Syrivan.Smart.Common;
using Xamarin.Forms;

namespace Syrivan.Smart.ViewModels
{
    public class AlertPopupViewModel : ViewModelBase
    {
        #region Public Properties

        private string title;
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

        public string CheckBoxText
        {
            get => checkBoxText;
            set
            {
                SetProperty(ref checkBoxText, value);
                // ShowCheckBox is derived from this text, so bindings on it are notified too.
                OnPropertyChanged(nameof(ShowCheckBox));
            }
        }

        public bool CheckBoxValue
        {
            get => checkBoxValue;
            set => SetProperty(ref checkBoxValue, value);
        }

        public int? Timeout
        {
            get => timeout;

            set
            {
                // No notification is raised for Timeout itself; seeding the counter goes through
                // its setter, which notifies AcceptString.
                timeout = value;
                if (value.HasValue)
                {
                    TimeoutCounter = value.Value;
                }
            }
        }

        public int TimeoutCounter
        {
            get => timeoutCounter;
            set
            {
                timeoutCounter = value;
                OnPropertyChanged("AcceptString");
            }
        }

        public string Cancel
        {
            get => cancel;
            set
            {
                cancel = value;
                OnPropertyChanged(nameof(CancelString));
                OnPropertyChanged(nameof(ShowAcceptOnly));
                OnPropertyChanged(nameof(ShowCancelAndAccept));
            }
        }

        public string CancelString => cancel;

        public string Accept
        {
            get => accept;
            set
            {
                accept = value;
                OnPropertyChanged(nameof(AcceptString));
                OnPropertyChanged(nameof(ShowAcceptOnly));
                OnPropertyChanged(nameof(ShowCancelAndAccept));
            }
        }

        /// <summary>
        /// With Timeout set, an Accept of "OK" and a counter of 5 reads "OK (5)"; without it, just
        /// the label.
        /// </summary>
        public string AcceptString => Timeout.HasValue ? $"{accept} ({timeoutCounter})" : accept;


        public bool ShowCheckBox => CheckBoxText != null;

        public bool ShowAcceptOnly => cancel == null;

        public bool ShowCancelAndAccept => cancel != null;

        #endregion

        #region Helper functions

        public void OnAppearing()
        {
            // Guards against starting a second countdown timer when the popup appears again.
            if (isInitialized)
            {
                return;
            }

            if (Timeout.HasValue)
            {
                // The callback repeats every second while it returns true; after Timeout ticks the
                // counter reaches zero, accept runs and returning false stops the timer.
                Device.StartTimer(TimeSpan.FromSeconds(1), () =>
                {
                    TimeoutCounter--;
                    if (TimeoutCounter == 0)
                    {
                        AcceptCommand.Execute(null);
                        return false;
                    }

                    return true;
                });
            }

            isInitialized = true;
        }
        #endregion

        #region Command

        /// <summary>
        /// Each read builds a new Command. Because TrySetResult keeps only the first result,
        /// whichever of cancel, accept or the timeout fires first decides the outcome.
        /// </summary>
        public Command CancelCommand => new Command(() =>
        {
            acceptTcs.TrySetResult(AlertPopupResult.Cancel);
            Close();

        });

        public Command AcceptCommand => new Command(() =>
        {
            // AcceptChecked is reported only when a checkbox is shown and ticked.
            if (CheckBoxText != null && CheckBoxValue)
            {
                acceptTcs.TrySetResult(AlertPopupResult.AcceptChecked);
            }
            else
            {
                acceptTcs.TrySetResult(AlertPopupResult.Accept);
            }

            Close();
        });
        #endregion

        #region Private Fields
        private TaskCompletionSource<AlertPopupResult> acceptTcs = new TaskCompletionSource<AlertPopupResult>();

        private string checkBoxText;
        private bool checkBoxValue;
        private int? timeout;
        private int timeoutCounter;
        private string cancel;
        private string accept;
        public Task<AlertPopupResult> Task => acceptTcs.Task;

        private bool isInitialized;

        #endregion
    }
}
