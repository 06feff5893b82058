/*
 * Holds what is shown while a batch firmware upgrade runs: a timestamped log text, a progress
 * value and the cancellation source used to abort. BeginCommand wraps this view model in a
 * BatchFirmwareUpgradeBeginCommand. CancelCommand asks for confirmation only while AbortCts is
 * set, then cancels that source and closes the view.
 */
using System;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows.Input;

using Microsoft.EntityFrameworkCore;

using Xamarin.Essentials;
using Xamarin.Forms;

using Syrivan.BradeFen;
using Syrivan.BradeFen.Command;
using Syrivan.BradeFen.Process;
using Syrivan.Smart.Common;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.Localization;
using Syrivan.Smart.Services;
using Syrivan.Zdb;
using Syrivan.Zdb.Models;

namespace Syrivan.Smart.ViewModels {
    public class ManageFirmwareBatchUpgradeViewModel : ViewModelBase {
        /// <summary>
        /// Lets only one cancel run at a time; it is released only when the user declines to abort.
        /// </summary>
        SingleTapEnforcer cancelSingleTap = new SingleTapEnforcer();

        string message;
        public event EventHandler MessageUpdated;
        public string Message {
            get { return message; }
            set {
                SetProperty(ref message, value);
                // Raised on every assignment, even when SetProperty finds the value unchanged.
                MessageUpdated?.Invoke(this, new EventArgs());
            }
        }

        double progress;
        public double Progress {
            get { return progress; }
            set { SetProperty(ref progress, value); }
        }

        public CancellationTokenSource AbortCts { get; set; }

        public void AppendMessage(string message) {
            // Local time in 24-hour form, so an entry reads like "[14:05:09] text".
            string currentTime = DateTime.Now.ToString("HH:mm:ss");
            // No newline is added, so later text continues on the same line; appending to a null
            // Message treats it as empty.
            Message += $"[{currentTime}] {message}";
        }

        public void AppendMessageLine() {
            Message += Environment.NewLine;
        }

        public void AppendMessageLine(string line) {
            string currentTime = DateTime.Now.ToString("HH:mm:ss");
            Message += $"[{currentTime}] {line}" + Environment.NewLine;
        }

        MeshService MeshService => App.GetMeshService();

        public ManageFirmwareBatchUpgradeViewModel() {
        }

        public Command CancelCommand => new Command(async() => {
            if (!cancelSingleTap.TryEnter()) {
                return;
            }

            // When no abort source is set, the view closes without asking.
            if (AbortCts != null) {
                if (!await AlertService.DisplayYesNoAsync(Translator.GetString("AlertTitleConfirmation"), Translator.GetString("AlertMessageConfirmFirmwareUpgradeAbort"))) {
                    cancelSingleTap.Leave();
                    return;
                }
                AbortCts.Cancel();
            }

            Close();
        });

        public ICommand BeginCommand => new BatchFirmwareUpgradeBeginCommand(this);
    }
}
