/*
 * Collects the fields for a new zone, checks them in a fixed order, and writes a new ZdbZone row
 * through the app's database context. The constructor runs GenerateNetworkKeyCommand, so MeshLtk
 * starts as a random 16-byte key in Base64. Setting Name also refills MeshName from it.
 * InputPasswordCommand keeps only the hash from PasswordHashService in ManagerPassword. Each
 * command has its own SingleTapEnforcer: every failed check in AddZoneCommand calls Leave before
 * returning so the button works again, and the success path closes the view instead.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Xamarin.Forms;
using Syrivan.Zdb.Models;
using Syrivan.Smart.Common;
using Syrivan.Smart.Services;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.Localization;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;

namespace Syrivan.Smart.ViewModels
{
    public class ZoneAddViewModel : ViewModelBase
    {
        /// <summary>
        /// Defaults to the first place icon, so a zone saved without picking one still has an icon
        /// value.
        /// </summary>
        private string icon                   = IconHelper.GetPlaceIcons().First();
        /// <summary>
        /// Separate enforcers let the password popup and the add action each drop their own
        /// repeated taps without blocking each other.
        /// </summary>
        private SingleTapEnforcer inputPasswordSingleTap           = new SingleTapEnforcer();
        private SingleTapEnforcer addZoneSingleTap                 = new SingleTapEnforcer();

        public string Icon
        {
            get => icon;
            set
            {
                SetProperty(ref icon, value);
                // IconResource is computed from Icon, so its change is raised by hand for bindings
                // to refresh the image.
                OnPropertyChanged(nameof(IconResource));
            }
        }

        public string IconResource => IconHelper.GetPlaceIconResourcePath(Icon);

        private string name;

        public string Name
        {
            get => name;
            set
            {
                SetProperty(ref name, value);
                // Any MeshName the user typed is overwritten whenever Name changes. The length and
                // character rules are checked again in AddZoneCommand, so this derivation is not
                // the only guard on the network name.
                MeshName = Name.Truncate(16).Trim(); // Network name must be up to 16 ASCII printable characters.
            }
        }

        public string Description { get; set; }

        public string Location { get; set; }

        // Password hash
        private string managerPassword;

        public string ManagerPassword
        {
            get => managerPassword;
            set
            {
                SetProperty(ref managerPassword, value);
                OnPropertyChanged(nameof(ManagerPasswordState)); // forced update because the value might not be changed
            }
        }

        /// <summary>
        /// Any stored hash shows as the same fixed mask, never the hash or its length; null or
        /// empty shows the localized not-set text.
        /// </summary>
        public string ManagerPasswordState => string.IsNullOrEmpty(managerPassword) ? Translator.GetString("FieldValueNotSet") : "**********";

        private string meshName;

        public string MeshName
        {
            get => meshName;
            set
            {
                SetProperty(ref meshName, value);
            }
        }

        public string MeshPassword { get; set; }

        private string meshLtk;

        public string MeshLtk
        {
            get => meshLtk;
            set
            {
                SetProperty(ref meshLtk, value);
            }
        }

        public ZoneAddViewModel()
        {
            // Running the command at construction gives every new zone a fresh key without user
            // action; the user can still replace the Base64 text, which AddZoneCommand decodes and
            // checks.
            GenerateNetworkKeyCommand.Execute(null);
        }

        // Events

        public Command InputPasswordCommand => new Command(async () =>
        {
            // A second tap while the popup is open returns here instead of opening another popup.
            if (!inputPasswordSingleTap.TryEnter())
                return;

            try
            {
                var newPassword = await PasswordInputPopupHelper.ShowDoubleAsync(Translator.GetString("DialogTitleInputPassword"), Translator.GetString("DialogMessageInputNewManagerPassword"), Translator.GetString("ButtonSet"));
                // An empty result clears the password rather than hashing an empty string, so the
                // zone can be saved with no manager password; AddZoneCommand then asks for
                // confirmation.
                ManagerPassword = !string.IsNullOrEmpty(newPassword) ? PasswordHashService.Hash(newPassword) : null;
            }
            catch (TaskCanceledException)
            {
                // User cancelled. Don't show an error.
            }
            finally
            {
                // Placed in finally so a cancelled or failed popup still releases the enforcer.
                inputPasswordSingleTap.Leave();
            }
        });

        public Command GenerateNetworkKeyCommand => new Command(() =>
        {
            // 16 bytes matches the length AddZoneCommand demands after decoding; 16 bytes in
            // Base64 are 24 characters ending in "==".
            var bytes  = new byte[16];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }
            MeshLtk = Convert.ToBase64String(bytes);
        });

        public Command AddZoneCommand => new Command(async () =>
        {
            if (!addZoneSingleTap.TryEnter())
                return;

            // The checks run top to bottom and stop at the first failure, showing one alert and
            // releasing the tap guard.
            if (string.IsNullOrWhiteSpace(Name))
            {
                await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleMissingInput"), Translator.GetFormattedString("AlertMessageCannotBeBlank", Translator.GetString("FieldName")));
                addZoneSingleTap.Leave();
                return;
            }

            if (string.IsNullOrWhiteSpace(Location))
            {
                await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleMissingInput"), Translator.GetFormattedString("AlertMessageCannotBeBlank", Translator.GetString("FieldLocation")));
                addZoneSingleTap.Leave();
                return;
            }

            if (string.IsNullOrEmpty(ManagerPassword))
            {
                // A missing manager password is allowed only after the user answers yes; answering
                // no returns to the form with nothing saved.
                if (!await AlertService.DisplayYesNoAsync(Translator.GetString("AlertTitleConfirmation"), Translator.GetString("AlertMessageConfirmProceedWithoutSettingManagerPassword")))
                {
                    addZoneSingleTap.Leave();
                    return;
                }
            }

            if (string.IsNullOrWhiteSpace(MeshName))
            {
                await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleMissingInput"), Translator.GetFormattedString("AlertMessageCannotBeBlank", Translator.GetString("FieldNetworkName")));
                addZoneSingleTap.Leave();
                return;
            }

            // Network name must be up to 16 ASCII printable characters.
            if (MeshName.Length > 16)
            {
                await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleInvalidInput"), Translator.GetFormattedString("AlertMessageCannotBeLongerThanCharacters", Translator.GetString("FieldNetworkName"), 16));
                addZoneSingleTap.Leave();
                return;
            }

            // Length is checked before content, so an over-long name gets the length message
            // first; MeshHelper.ValidateNetworkName decides which characters pass.
            if (!MeshHelper.ValidateNetworkName(MeshName))
            {
                await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleInvalidInput"), Translator.GetFormattedString("AlertMessageMustConsistOfOnlyAlphanumericCharacters", Translator.GetString("FieldNetworkName")));
                addZoneSingleTap.Leave();
                return;
            }

            if (string.IsNullOrWhiteSpace(MeshPassword))
            {
                await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleMissingInput"), Translator.GetFormattedString("AlertMessageCannotBeBlank", Translator.GetString("FieldNetworkPassword")));
                addZoneSingleTap.Leave();
                return;
            }

            // Network password must be up to 16 characters.
            if (MeshPassword.Length > 16)
            {
                await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleInvalidInput"), Translator.GetFormattedString("AlertMessageCannotBeLongerThanCharacters", Translator.GetString("FieldNetworkPassword"), 16));
                addZoneSingleTap.Leave();
                return;
            }

            if (string.IsNullOrWhiteSpace(MeshLtk))
            {
                await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleMissingInput"), Translator.GetFormattedString("AlertMessageCannotBeBlank", Translator.GetString("FieldNetworkKey")));
                addZoneSingleTap.Leave();
                return;
            }

            byte[] meshLtkBytes;
            try
            {
                // Any exception from the decode, such as the FormatException thrown for text that
                // is not valid Base64, is caught and reported as invalid input.
                meshLtkBytes = Convert.FromBase64String(MeshLtk);
            }
            catch
            {
                await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleInvalidInput"), Translator.GetFormattedString("AlertMessageNotValidBase64String", Translator.GetString("FieldNetworkKey")));
                addZoneSingleTap.Leave();
                return;
            }

            // Valid Base64 can still decode to the wrong size, e.g. 32 characters decode to 24
            // bytes, so the byte count is checked separately.
            if (meshLtkBytes.Length != 16)
            {
                await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleInvalidInput"), Translator.GetFormattedString("AlertMessageNotEqualToBytes", Translator.GetString("FieldNetworkKey"), 16));
                addZoneSingleTap.Leave();
                return;
            }

            var context = App.GetDbContext();
            try
            {
                // The stored key is the decoded bytes, not the Base64 text, and
                // ManagerPasswordHash receives the hash or null held in ManagerPassword.
                await context.Zones.AddAsync(new ZdbZone
                {
                    ZoneId                = Guid.NewGuid(),
                    Icon                  = Icon,
                    Name                  = Name,
                    Description           = Description,
                    Location              = Location,
                    ManagerPasswordHash   = ManagerPassword,
                    MeshName              = MeshName,
                    MeshPassword          = MeshPassword,
                    MeshLtk               = meshLtkBytes,
                });
                await context.SaveChangesAsync();
                // Preload and the analytics event run only after SaveChangesAsync returns, so a
                // failed save skips both.
                context.Preload();
                Analytics.TrackEvent("New Zone Created");
            }
            catch (Exception exception)
            {
                // The error goes to Crashes and is shown with the exception message; the view
                // stays open with the tap guard released so the user can retry.
                Crashes.TrackError(exception);
                await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetFormattedString("AlertMessageAddNewZoneFailed", exception.Message));
                addZoneSingleTap.Leave();
                return;
            }

            await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleSuccess"), Translator.GetFormattedString("AlertMessageAddNewZoneSuccessful", Name));
            // Close ends the add flow once the user dismisses the success alert.
            Close();
        });
    }
}
