/*
 * Edits a device's icon, name and description. Assigning DbModel copies those three fields into
 * bindable properties. UpdateDeviceCommand rejects a blank name or description, writes the values
 * back onto the same entity, and saves through the app's database context. On success it confirms
 * and closes the page. On failure it reports the error to crash tracking, shows the exception
 * message, and leaves the page open.
 */
using Syrivan.Smart.Common;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.Localization;
using Syrivan.Smart.Services;
using Syrivan.Zdb.Models;
using Microsoft.EntityFrameworkCore;
using System;
using Xamarin.Forms;
using Microsoft.AppCenter.Crashes;
using Syrivan.Zdb;

namespace Syrivan.Smart.ViewModels
{
    public class ManageDeviceEditViewModel : ViewModelBase
    {
        private SingleTapEnforcer updateDeviceSingleTap = new SingleTapEnforcer();

        private ZdbDevice dbModel;
        private string icon;
        private string name;
        private string description;

        public Command UpdateDeviceCommand
        {
            get => new Command(async () =>
            {
                if (!updateDeviceSingleTap.TryEnter()) return;

                // Whitespace-only input counts as blank. The guard is released so the user can
                // correct the field and tap again.
                if (string.IsNullOrWhiteSpace(Name))
                {
                    await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleMissingInput"), Translator.GetFormattedString("AlertMessageCannotBeBlank", Translator.GetString("FieldName")));
                    updateDeviceSingleTap.Leave();
                    return;
                }

                if (string.IsNullOrWhiteSpace(Description))
                {
                    await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleMissingInput"), Translator.GetFormattedString("AlertMessageCannotBeBlank", Translator.GetString("FieldDescription")));
                    updateDeviceSingleTap.Leave();
                    return;
                }

                var dbContext = App.GetDbContext();
                try
                {
                    // Edits stay in the view model's own fields until this point, so the entity
                    // changes only when the user confirms.
                    DbModel.Icon = Icon;
                    DbModel.Name = Name;
                    DbModel.Description = Description;
                    dbContext.Devices.Update(DbModel);
                    await dbContext.SaveChangesAsync();
                }
                catch (Exception ex)
                {
                    // The exception is sent to App Center crash reporting before the user sees its
                    // message.
                    Crashes.TrackError(ex);
                    await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetFormattedString("AlertMessageUpdateDeviceFailed", ex.Message));
                    updateDeviceSingleTap.Leave();
                    return;
                }

                await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleSuccess"), Translator.GetFormattedString("AlertMessageUpdateDeviceSuccessful", Name));
                Close();
            });
        }

        public ZdbDevice DbModel
        {
            get => dbModel;
            set
            {
                SetProperty(ref dbModel, value);
                // Reads back from the field right after SetProperty, so the assigned value must
                // not be null.
                Icon = dbModel.Icon;
                Name = dbModel.Name;
                Description = dbModel.Description;
            }
        }

        public string Icon
        {
            get => icon;
            set
            {
                SetProperty(ref icon, value);
                // IconResource is computed from Icon, so its change notification has to be raised
                // along with the icon's.
                OnPropertyChanged(nameof(IconResource));
            }
        }

        public string IconResource => IconHelper.GetDeviceIconResourcePath(Icon);

        public string Name
        {
            get => name;
            set => SetProperty(ref name, value);
        }

        public string Description
        {
            get => description;
            set => SetProperty(ref description, value);
        }
    }
}
