/*
 * Backs a group edit form. Assigning DbModel copies the stored group's icon, name, description,
 * type and hidden flag into bindable properties, and the form edits only those copies.
 * UpdateGroupCommand checks the name and any change of group type, then writes the copies back
 * onto the same entity and saves it through the shared database context. A SingleTapEnforcer
 * guards the command, and each path that stops early releases it so the button can be tapped
 * again.
 */
using Syrivan.BradeFen.Command;
using Syrivan.BradeFen.Process;
using Syrivan.Smart.Common;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.Localization;
using Syrivan.Smart.Services;
using Syrivan.Smart.Views;
using Syrivan.Zdb;
using Syrivan.Zdb.Models;
using Microsoft.AppCenter.Crashes;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Xamarin.Forms;

namespace Syrivan.Smart.ViewModels
{
    public class ManageGroupEditViewModel : ViewModelBase
    {
        ZdbGroup dbModel;
        string icon;
        string name;
        string description;
        /// <summary>
        /// The type as loaded from DbModel, kept apart from isConfigurationGroup so the save can
        /// tell whether the user switched between configuration and control.
        /// </summary>
        bool isConfigurationGroupInitial;
        bool isConfigurationGroup;
        bool isHidden;

        ZdbContext DbContext => App.GetDbContext();
        public ZdbGroup DbModel
        {
            get => dbModel;
            set
            {
                // DbModel must be set before the command runs, because the setter reads the stored
                // value's fields right after storing it.
                SetProperty(ref this.dbModel, value);
                Icon = dbModel.Icon;
                Name = dbModel.Name;
                Description = dbModel.Description;
                // Both fields get the loaded type, so a fresh form starts with no type change
                // pending.
                isConfigurationGroupInitial = IsConfigurationGroup = dbModel.IsConfigurationGroup;
                IsHidden = dbModel.IsHidden;
            }
        }

        public string Icon
        {
            get => icon;
            set
            {
                SetProperty(ref icon, value);
                // IconResource is computed from Icon, so bindings to it are told to refresh here.
                OnPropertyChanged(nameof(IconResource));
            }
        }

        public string IconResource => IconHelper.GetPlaceIconResourcePath(Icon);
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
        public List<string> GroupTypes => new List<string>()
        {
            "Configuration",
            "Control"
        };
        public bool IsConfigurationGroup
        {
            get => isConfigurationGroup;
            set
            {
                SetProperty(ref isConfigurationGroup, value);
                // GroupTypeString is derived from this flag, so a picker bound to it is refreshed
                // too.
                OnPropertyChanged(nameof(GroupTypeString));
            }
        }
        public string GroupTypeString
        {
            get => isConfigurationGroup ? "Configuration" : "Control";
            // Any string other than "Configuration", such as "Control", makes this a control
            // group.
            set => isConfigurationGroup = value == "Configuration";
        }
        public bool IsHidden
        {
            get => isHidden;
            set => SetProperty(ref isHidden, value);
        }
        private SingleTapEnforcer updateGroupSingleTap = new SingleTapEnforcer();
        public Command UpdateGroupCommand => new Command(async () =>
        {
            #region SingleTap
            // A tap that cannot enter is dropped, so a second tap while alerts are still open does
            // nothing.
            if (!updateGroupSingleTap.TryEnter())
                return;
            #endregion

            if (string.IsNullOrWhiteSpace(Name))
            {
                await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleMissingInput"),
                    Translator.GetFormattedString("AlertMessageCannotBeBlank", Translator.GetString("FieldName")));
                updateGroupSingleTap.Leave(); // SingleTap 책임
                return;
            }

            // The type checks run only when the edited type differs from the loaded one.
            if (isConfigurationGroupInitial != IsConfigurationGroup)
            {
                if (!IsConfigurationGroup)
                {
                    // Turning a configuration group into a control group needs confirmation
                    // because its Configurations are cleared on save.
                    if (!await AlertService.DisplayYesNoAsync(Translator.GetString("AlertTitleConfirmation"),
                        Translator.GetString("AlertMessageConfirmConvertingConfigurationGroupToControlGroup")))
                    {
                        updateGroupSingleTap.Leave(); // SingleTap 책임
                        return;
                    }
                }
                else
                {
                    // At this point DbModel still holds its loaded type (false), so only other
                    // groups count. For example, if a member device also belongs to group G and G
                    // is a configuration group, the conversion is refused.
                    if (DbModel.GroupDevices.Select(s => s.Device).Any(device => device.GroupDevices.Select(s => s.Group).Any(group => group.IsConfigurationGroup)))
                    {
                        await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"),
                            Translator.GetString("AlertMessageUnableToConvertToConfigurationGroupBecauseOfDeviceBelongingToAnotherConfigurationGroup"));
                        updateGroupSingleTap.Leave(); // SingleTap 책임
                        return;
                    }
                }
            }

            try
            {
                // The edited copies reach the entity only here, after every check has passed.
                DbModel.Icon = Icon;
                DbModel.Name = Name;
                DbModel.Description = Description;
                DbModel.IsConfigurationGroup = IsConfigurationGroup;
                DbModel.IsHidden = IsHidden;
                DbContext.Groups.Update(DbModel);
                // Clearing after Update but before SaveChangesAsync puts the removal of this
                // group's configurations into the same save as the field changes.
                if (!IsConfigurationGroup)
                    DbModel.Configurations.Clear();
                await DbContext.SaveChangesAsync();
            }
            catch (Exception exception)
            {
                // The failure is recorded and shown, and the form stays open so the user can try
                // again.
                Crashes.TrackError(exception);
                await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"),
                    Translator.GetFormattedString("AlertMessageUpdateGroupFailed", exception.Message));
                updateGroupSingleTap.Leave(); // SingleTap 책임
                return;
            }

            await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleSuccess"),
                Translator.GetFormattedString("AlertMessageUpdateGroupSuccessful", Name));
            // Close is only reached after a successful save.
            Close();
            // Leave() 호출하지 않음.
            // 이유: 팝업이 닫히는 동안 다른 폼이 표시될 수 있기 때문.
        });
    }
}
