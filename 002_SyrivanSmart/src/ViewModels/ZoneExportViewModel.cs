/*
 * Exports a zone in two steps as soon as DbModel is assigned. ZoneExportService builds a
 * compressed database image of the zone, then uploads it and returns a token. Message shows the
 * current step, and IsLoading stays true until Token is set. Token then feeds the QR code text,
 * the share text and the clipboard copy. A failure in either step shows an alert and closes the
 * view.
 */
using System;
using Xamarin.Forms;
using Xamarin.Essentials;
using Syrivan.Zdb.Models;
using Syrivan.Smart.Common;
using Syrivan.Smart.Services;
using Syrivan.Smart.Localization;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;

namespace Syrivan.Smart.ViewModels
{
    public class ZoneExportViewModel : ViewModelBase
    {
        private ZdbZone dbModel;

        public ZdbZone DbModel
        {
            get => dbModel;
            set
            {
                SetProperty(ref dbModel, value);
                // Assigning DbModel starts the export at once, and each assignment starts another
                // full create-and-upload run.
                ExportCommand.Execute(null);
            }
        }

        private SingleTapEnforcer qrCodeSingleTap = new SingleTapEnforcer();
        private SingleTapEnforcer tokenSingleTap  = new SingleTapEnforcer();

        private string message;

        public string Message
        {
            get => message;
            set => SetProperty(ref message, value);
        }

        private string token;

        public string Token
        {
            get => token;
            set
            {
                SetProperty(ref token, value);
                // QrCode and IsLoading depend on Token, so their changes are raised here for the
                // bindings.
                OnPropertyChanged(nameof(QrCode));
                OnPropertyChanged(nameof(IsLoading));
            }
        }

        /// <summary>
        /// The QR payload is the token behind a fixed prefix; ZoneImportViewModel strips the same
        /// prefix when it scans.
        /// </summary>
        public string QrCode => Token != null ? "SmartLuco:ZoneToken:" + Token : null;

        public string QrCodeUrl => Token != null ? "https://api.zoneshare.example/v1/exports/" + Token + "/qrcode" : null;

        /// <summary>
        /// Loading shows exactly while no token exists; both failure paths close the view instead
        /// of setting one.
        /// </summary>
        public bool IsLoading => Token == null;

        public ZoneExportViewModel()
        {
        }

        // Events

        public Command ExportCommand => new Command(async () =>
        {
            // Generate the compressed DB image.
            Message = Translator.GetString("StatusMessageGeneratingZoneDatabaseImage");
            string zoneImagePath;
            try
            {
                // CreateZoneImageAsync returns a file path that goes straight to the upload step.
                zoneImagePath = await ZoneExportService.CreateZoneImageAsync(DbModel);
            }
            catch (Exception exception)
            {
                Crashes.TrackError(exception);
                await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageZoneImageCreationFailed"));
                Close();
                return;
            }

            // Upload the compressed DB image.
            Message = Translator.GetString("StatusMessageUploadingZoneDatabase");
            Syrivan.Cloud.Api.Models.ExportResult exportResult;
            try
            {
                exportResult = await ZoneExportService.UploadZoneImageAsync(zoneImagePath);
            }
            catch (Exception exception)
            {
                Crashes.TrackError(exception);
                await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageZoneUploadFailed"));
                Close();
                return;
            }

            // Show the token and QR code.
            Message = Translator.GetString("StatusMessageScanQrCodeOnAnotherDevice");
            // Token is set after the message switches to the scan prompt, so the QR code appears
            // with the right instructions.
            Token = exportResult.Token;
            Analytics.TrackEvent("Zone Exported");
        });

        public Command QrCodeTapCommand => new Command(async () =>
        {
            if (!qrCodeSingleTap.TryEnter())
                return;

            // The Token check keeps sharing from starting before the upload finishes; the enforcer
            // is released whether or not a share happened.
            if (Token != null)
                await Share.RequestAsync(new ShareTextRequest
                {
                    Title = Translator.GetString("ShareTitleZoneExportToken"),
                    Text  = GetShareString(),
                });

            qrCodeSingleTap.Leave();
        });

        public Command TokenTapCommand => new Command(async () =>
        {
            if (!tokenSingleTap.TryEnter())
                return;

            if (Token != null)
                await Clipboard.SetTextAsync(Token);

            tokenSingleTap.Leave();
        });

        private string GetShareString()
        {
            // The share text puts the token and the QR image address on separate lines.
            return Token + Environment.NewLine + QrCodeUrl;
        }
    }
}
