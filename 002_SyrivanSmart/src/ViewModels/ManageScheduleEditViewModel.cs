/*
 * Edits one stored schedule. Assigning DbModel copies its icon, name and description into bindable
 * properties, and the user edits those copies. UpdateScheduleCommand then writes them back to the
 * same entity and saves it through the shared database context. The editable values stay separate
 * from the entity, so nothing reaches the record until the command's validation passes.
 */
using Syrivan.Smart.Common;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.Localization;
using Syrivan.Smart.Services;
using Syrivan.Zdb;
using Syrivan.Zdb.Models;
using Microsoft.AppCenter.Crashes;
using System;
using Xamarin.Forms;

namespace Syrivan.Smart.ViewModels
{
    public class ManageScheduleEditViewModel : ViewModelBase
    {
        private ZdbZone ActiveZone
        {
            get { return App.GetActiveZone(); }
        }

        private ZdbContext DbContext
        {
            get { return App.GetDbContext(); }
        }

        /// <summary>
        /// Backing field for the schedule being edited; this same instance is later passed to
        /// Schedules.Update.
        /// </summary>
        private ZdbSchedule dbModel;
        public ZdbSchedule DbModel
        {
            get { return dbModel; }
            set
            {
                // Expects a non-null schedule, because its fields are read right after it is
                // stored; the copies below reset any unsaved edits to the stored values.
                SetProperty(ref dbModel, value);

                Icon = dbModel.Icon;
                Name = dbModel.Name;
                Description = dbModel.Description;
            }
        }

        private string icon;
        public string Icon
        {
            get { return icon; }
            set
            {
                SetProperty(ref icon, value);
                // IconResource is derived from Icon and has no setter, so its change is raised
                // here to make bindings fetch the new resource path.
                OnPropertyChanged(nameof(IconResource));
            }
        }

        public string IconResource
        {
            get { return IconHelper.GetPlaceIconResourcePath(Icon); }
        }

        private string name;
        public string Name
        {
            get { return name; }
            set { SetProperty(ref name, value); }
        }

        private string description;
        public string Description
        {
            get { return description; }
            set { SetProperty(ref description, value); }
        }

        /// <summary>
        /// Guards the update command so that a tap made while an update is still running returns at
        /// once; each early exit below leaves the guard so the user can retry.
        /// </summary>
        SingleTapEnforcer updateScheduleSingleTap = new SingleTapEnforcer();

        public Command UpdateScheduleCommand
        {
            get
            {
                return new Command(async () =>
                {
                    // single-tap check
                    if (!updateScheduleSingleTap.TryEnter())
                        return;

                    // validations
                    {
                        // Blank or whitespace-only names are rejected before anything on the
                        // entity is touched.
                        if (string.IsNullOrWhiteSpace(Name))
                        {
                            await AlertService.DisplayOkAsync(
                                Translator.GetString("AlertTitleMissingInput"),
                                Translator.GetFormattedString("AlertMessageCannotBeBlank", Translator.GetString("FieldName")));

                            updateScheduleSingleTap.Leave();
                            return;
                        }
                    }

                    // update database record
                    try
                    {
                        // Edited values are copied onto the entity only now, after validation, and
                        // the entity is then marked as updated and saved.
                        DbModel.Icon = Icon;
                        DbModel.Name = Name;
                        DbModel.Description = Description;

                        DbContext.Schedules.Update(DbModel);
                        await DbContext.SaveChangesAsync();
                    }
                    catch (Exception ex)
                    {
                        // Any failure in the copy, update or save is sent to crash tracking and
                        // shown with the exception message, and the page stays open for another
                        // try.
                        Crashes.TrackError(ex);

                        await AlertService.DisplayOkAsync(
                            Translator.GetString("AlertTitleError"),
                            Translator.GetFormattedString("AlertMessageUpdateScheduleFailed", ex.Message));

                        updateScheduleSingleTap.Leave();
                        return;
                    }

                    // update completed
                    await AlertService.DisplayOkAsync(
                        Translator.GetString("AlertTitleSuccess"),
                        Translator.GetFormattedString("AlertMessageUpdateScheduleSuccessful", Name));

                    // restore UI to normal
                    Close();
                });
            }
        }
    }
}
