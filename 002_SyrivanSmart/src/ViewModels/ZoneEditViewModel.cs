/*
 * Edits an existing zone. Assigning DbModel copies its fields into bindable properties, the user
 * changes them, and UpdateZoneCommand writes them back onto the same entity and saves it. Changing
 * the manager password first asks for the current one when a hash is already set. After a
 * successful save the app-wide ActiveZoneManagerPassword is cleared. DbModel must be set before
 * UpdateZoneCommand runs, since both its setter and that command read it.
 */
using System;
using Xamarin.Forms;
using Syrivan.Zdb.Models;
using Syrivan.Smart.Common;
using Syrivan.Smart.Services;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.Localization;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using System.Threading.Tasks;

namespace Syrivan.Smart.ViewModels
{
    public class ZoneEditViewModel : ViewModelBase
    {
        private ZdbZone dbModel;

        public ZdbZone DbModel
        {
            get => dbModel;
            set
            {
                SetProperty(ref dbModel, value);
                // The copy happens only in this setter, so the form shows the values present at
                // assignment; later edits live in this view model until UpdateZoneCommand copies
                // them back. ManagerPassword receives the stored hash, not a plain password.
                Icon = dbModel.Icon;
                Name = dbModel.Name;
                Description = dbModel.Description;
                Location = dbModel.Location;
                ManagerPassword = dbModel.ManagerPasswordHash;
            }
        }

        private string icon;

        public string Icon
        {
            get => icon;
            set
            {
                SetProperty(ref icon, value);
                // IconResource derives from Icon, so its change is raised here for the image
                // binding.
                OnPropertyChanged(nameof(IconResource));
            }
        }

        public string IconResource => IconHelper.GetPlaceIconResourcePath(Icon);

        private string name;

        public string Name
        {
            get => name;
            set => SetProperty(ref name, value);
        }

        private string description;

        public string Description
        {
            get => description;
            set => SetProperty(ref description, value);
        }

        private string location;

        public string Location
        {
            get => location;
            set => SetProperty(ref location, value);
        }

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

        public string ManagerPasswordState => string.IsNullOrEmpty(managerPassword) ? Translator.GetString("FieldValueNotSet") : "**********";

        private SingleTapEnforcer inputPasswordSingleTap = new SingleTapEnforcer();
        private SingleTapEnforcer updateZoneSingleTap    = new SingleTapEnforcer();

        public ZoneEditViewModel()
        {
        }

        // Events

        public Command InputPasswordCommand => new Command(async () =>
        {
            // Repeated taps are dropped while a popup sequence is running.
            if (!inputPasswordSingleTap.TryEnter())
                return;

            try
            {
                // Present Current Password input popup if current password exists
                if (!string.IsNullOrEmpty(ManagerPassword))
                {
                    try
                    {
                        // The typed password is checked against the stored hash with
                        // PasswordHashService.Verify. On a mismatch, or if the user cancels, the
                        // return still passes through the outer finally, which releases the tap
                        // guard.
                        var currentPassword = await PasswordInputPopupHelper.ShowSingleAsync(Translator.GetString("DialogTitleInputPassword"), Translator.GetString("DialogMessageInputCurrentManagerPassword"), Translator.GetString("ButtonDone"));
                        // Cancel the action if the hashed password do not match
                        if (!PasswordHashService.Verify(currentPassword, ManagerPassword))
                        {
                            await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageIncorrectPassword"));
                            return;
                        }
                    }
                    catch (TaskCanceledException)
                    {
                        // User cancelled. Don't show an error.
                        return;
                    }
                }

                try
                {
                    // Entering an empty new password clears the hash and removes the manager
                    // password; cancelling this popup leaves the current value unchanged.
                    var newPassword = await PasswordInputPopupHelper.ShowDoubleAsync(Translator.GetString("DialogTitleInputPassword"), Translator.GetString("DialogMessageInputNewManagerPassword"), Translator.GetString("ButtonSet"));
                    // Change current password
                    ManagerPassword = !string.IsNullOrEmpty(newPassword) ? PasswordHashService.Hash(newPassword) : null;
                }
                catch (TaskCanceledException)
                {
                    // User cancelled. Don't show an error.
                }
            }
            finally
            {
                inputPasswordSingleTap.Leave();
            }
        });

        public Command UpdateZoneCommand => new Command(async () =>
        {
            if (!updateZoneSingleTap.TryEnter())
                return;

            // Only Name and Location are checked, because this view edits no mesh settings.
            if (string.IsNullOrWhiteSpace(Name))
            {
                await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleMissingInput"), Translator.GetFormattedString("AlertMessageCannotBeBlank", Translator.GetString("FieldName")));
                updateZoneSingleTap.Leave();
                return;
            }

            if (string.IsNullOrWhiteSpace(Location))
            {
                await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleMissingInput"), Translator.GetFormattedString("AlertMessageCannotBeBlank", Translator.GetString("FieldLocation")));
                updateZoneSingleTap.Leave();
                return;
            }

            var context = App.GetDbContext();
            try
            {
                // The fields are written onto the DbModel instance before Update, so if the save
                // throws, that object already holds the new values in memory.
                DbModel.Icon                = Icon;
                DbModel.Name                = Name;
                DbModel.Description         = Description;
                DbModel.Location            = Location;
                DbModel.ManagerPasswordHash = ManagerPassword;
                context.Zones.Update(DbModel);
                await context.SaveChangesAsync();
            }
            catch (Exception exception)
            {
                // The error goes to Crashes and is shown with its message; the view stays open
                // with the tap guard released for another try.
                Crashes.TrackError(exception);
                await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetFormattedString("AlertMessageUpdateZoneFailed", exception.Message));
                updateZoneSingleTap.Leave();
                return;
            }

            // Clear last active password if it's the current zone. Reset it because there may have been a zone parameter change
            App.GetCurrent().ActiveZoneManagerPassword = null;
            
            // ActiveZoneManagerPassword was cleared just above for any successful edit, whichever
            // zone it was; the success alert then shows and the view closes.
            await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleSuccess"), Translator.GetFormattedString("AlertMessageUpdateZoneSuccessful", Name));
            Close();
        });
    }
}
