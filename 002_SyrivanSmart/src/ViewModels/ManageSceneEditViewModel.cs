/*
 * Lets the user edit a scene's icon, name and description and save them. Setting DbModel copies
 * the entity's values into the Icon, Name and Description properties that the form binds to.
 * UpdateSceneCommand checks the name, writes the values back to that same entity, then updates and
 * saves it through the context. On success it shows a message and closes. A single-tap guard
 * shared by every command instance stops a second tap from starting a second save.
 */
using System;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.Localization;
using Syrivan.Smart.Services;
using Syrivan.Zdb;
using Syrivan.Zdb.Models;
using Xamarin.Forms;

namespace Syrivan.Smart.ViewModels
{
    public class ManageSceneEditViewModel : Common.ViewModelBase
    {
        ZdbZone ActiveZone => App.GetActiveZone();
        /// <summary>
        /// Read from App on every access, so the save uses whatever context App returns at that
        /// moment.
        /// </summary>
        ZdbContext DbContext => App.GetDbContext();

        ZdbScene dbModel;
        public ZdbScene DbModel
        {
            get => dbModel;
            set
            {
                SetProperty(ref dbModel, value);
                // The value must not be null, because these lines read its fields right after
                // storing it.
                Icon = dbModel.Icon;
                Name = dbModel.Name;
                Description = dbModel.Description;
            }
        }

        string icon;
        public string Icon
        {
            get => icon;
            set
            {
                SetProperty(ref icon, value);
                // IconResource is derived from Icon, so its change must be raised here for the
                // preview to refresh.
                OnPropertyChanged(nameof(IconResource));
            }
        }
        public string IconResource => IconHelper.GetPlaceIconResourcePath(Icon);

        string name;
        public string Name { get => name; set => SetProperty(ref name, value); }

        string description;
        public string Description { get => description; set => SetProperty(ref description, value); }

        /// <summary>
        /// Held in a field because the getter below builds a new Command on each read; only this
        /// shared guard makes taps on any of them exclusive.
        /// </summary>
        Common.SingleTapEnforcer updateSceneSingleTap = new Common.SingleTapEnforcer();
        public Command UpdateSceneCommand => new Command(async () =>
        {
            if (!updateSceneSingleTap.TryEnter()) return;

            // Whitespace-only input such as "  " counts as blank, and nothing is written to the
            // entity.
            if (string.IsNullOrWhiteSpace(Name))
            {
                await AlertService.DisplayOkAsync(
                    Translator.GetString(TranslationKeys.AlertTitleMissingInput),
                    Translator.GetFormattedString(
                        TranslationKeys.AlertMessageCannotBeBlank,
                        Translator.GetString(TranslationKeys.FieldName)
                    )
                );
                // Releases the guard so the user can fix the name and tap again.
                updateSceneSingleTap.Leave();
                return;
            }

            try
            {
                // The entity is changed before the save, so if the save throws it still holds the
                // edited values.
                DbModel.Icon = Icon;
                DbModel.Name = Name;
                DbModel.Description = Description;
                DbContext.Scenes.Update(DbModel);
                await DbContext.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
                await AlertService.DisplayOkAsync(
                    Translator.GetString(TranslationKeys.AlertTitleError),
                    Translator.GetFormattedString(TranslationKeys.AlertMessageUpdateSceneFailed, ex.Message)
                );
                // Releases the guard so a failed save can be retried.
                updateSceneSingleTap.Leave();
                return;
            }

            await AlertService.DisplayOkAsync(
                Translator.GetString(TranslationKeys.AlertTitleSuccess),
                Translator.GetFormattedString(TranslationKeys.AlertMessageUpdateSceneSuccessful, Name)
            );

            Close();
        });
    }
}
