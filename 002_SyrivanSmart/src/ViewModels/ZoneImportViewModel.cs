/*
 * Imports a zone from a token that is either read from a scanned QR code or typed into Token.
 * IsAnalyzing acts as the scanner's on/off switch: a matching scan turns it off and extracts the
 * token, and ImportCommand turns it off while it checks the token. ImportCommand checks the token
 * length, shows a busy popup, downloads the database image with ZoneExportService, merges it into
 * the local database and reports the imported zone's name. Once the busy popup is shown, the view
 * closes whether the import succeeds or fails.
 */
using System;
using Xamarin.Forms;
using ZXing;
using Syrivan.Cloud.Api.Models;
using Syrivan.Smart.Common;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.Services;
using Syrivan.Smart.Localization;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;

namespace Syrivan.Smart.ViewModels
{
    public class ZoneImportViewModel : ViewModelBase
    {
        public string message;

        public string Message
        {
            get => message;
            set => SetProperty(ref message, value);
        }

        /// <summary>
        /// isAnalyzing starts true, so scanning is active from the start; the pause and resume
        /// helpers change only IsAnalyzing.
        /// </summary>
        private bool isScanning   = true;
        private bool isAnalyzing  = true;

        public bool IsScanning
        {
            get => isScanning;
            set => SetProperty(ref isScanning, value);
        }

        public bool IsAnalyzing
        {
            get => isAnalyzing;
            set => SetProperty(ref isAnalyzing, value);
        }

        /// <summary>
        /// ScanResultCommand reads Result.Text, so Result must be set before that command runs.
        /// </summary>
        public Result Result { get; set; }

        private string token = string.Empty;

        public string Token
        {
            get => token;
            set => SetProperty(ref token, value);
        }

        private SingleTapEnforcer importSingleTap = new SingleTapEnforcer();

        public ZoneImportViewModel()
        {
            Message = Translator.GetString("StatusMessageScanningQrCode");
        }

        public Command ScanResultCommand => new Command(() =>
        {
            // Must match the prefix ZoneExportViewModel puts in front of the token in its QR
            // payload.
            const string Prefix = "SmartLuco:ZoneToken:";

            // A code without the prefix only changes the message and leaves scanning on. For a
            // prefixed payload, the text after the prefix becomes Token: prefix plus "abc" gives
            // "abc".
            if (Result.Text.StartsWith(Prefix))
            {
                PauseQrCodeScan();
                Message = Translator.GetString("StatusMessageQrCodeScanCompleted");
                // The token only fills the Token field, so the import still waits for
                // ImportCommand.
                Token = Result.Text.Substring(Prefix.Length);
            }
            else
            {
                Message = Translator.GetString("StatusMessageNotValidZoneTokenQrCode");
            }
        });

        public Command ResumeScanCommand => new Command(() =>
        {
            // The IsAnalyzing checks keep resume and pause from resetting the message when the
            // scanner is already in that state.
            if (!IsAnalyzing)
            {
                ResumeQrCodeScan();
                Message = Translator.GetString("StatusMessageScanningQrCode");
            }
        });

        public Command PauseScanCommand => new Command(() =>
        {
            if (IsAnalyzing)
            {
                PauseQrCodeScan();
                Message = Translator.GetString("StatusMessageQrCodeScanPausedTapToResume");
            }
        });

        public Command ImportCommand => new Command(async () =>
        {
            string zoneImagePath;
            string importedZoneName;

            if (!importSingleTap.TryEnter())
                return;

            // The earlier scanner state is kept so that an invalid token can restore it.
            var wasScanning = IsAnalyzing;
            PauseQrCodeScan();

            var trimmedToken = token.Trim();
            // Length is the only check before the service is called; Trim first drops leading and
            // trailing spaces, so a padded token of the right length still passes.
            if (trimmedToken.Length != Constants.ExportTokenLength)
            {
                await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleInvalidInput"), Translator.GetString("AlertMessageNotValidToken"));
                if (wasScanning)
                    ResumeQrCodeScan();
                importSingleTap.Leave();
                return;
            }

            Message = Translator.GetString("StatusMessageImporting");
            var busyPopup = new BusyPopupViewModel(Translator.GetString("StatusMessageImporting"));
            // From here on every exit passes through the finally, which hides the popup and closes
            // the view, including after a download or merge failure.
            await BusyPopupHelper.ShowAsync(busyPopup, true);

            try
            {
                // Download the compressed DB image.
                busyPopup.Message = Translator.GetString("StatusMessageDownloadingZoneDatabaseImage");
                try
                {
                    // A failure here shows an alert and returns, and the finally still hides the
                    // busy popup and closes the view.
                    zoneImagePath = await ZoneExportService.DownloadZoneImageAsync(trimmedToken);
                }
                catch (Exception exception)
                {
                    Crashes.TrackError(exception);
                    await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageZoneDownloadFailed"));
                    importSingleTap.Leave();
                    return;
                }

                // Merge the downloaded data into to this device's database.
                try
                {
                    // MergeZoneImageAsync takes the downloaded file path and returns the zone name
                    // shown in the success alert.
                    importedZoneName = await ZoneExportService.MergeZoneImageAsync(zoneImagePath);
                }
                catch (Exception exception)
                {
                    Crashes.TrackError(exception);
                    await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetFormattedString("AlertMessageZoneMergeFailed", exception.Message));
                    importSingleTap.Leave();
                    return;
                }

                Analytics.TrackEvent("Zone Imported");

                await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleSuccess"), Translator.GetFormattedString("AlertMessageZoneImportSuccessful", importedZoneName));
            }
            finally
            {
                await BusyPopupHelper.HideAsync(true);
                Close();
            }

            // Reached only when the download and merge both succeed.
            importSingleTap.Leave();
        });

        private void ResumeQrCodeScan()
        {
            IsAnalyzing = true;
        }

        private void PauseQrCodeScan()
        {
            IsAnalyzing = false;
        }
    }
}
