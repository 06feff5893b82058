/*
 * Backs a form that creates a group in the active zone and saves it to the database. The form
 * fields hold name, description, icon, group type, hidden flag and a hexadecimal mesh address,
 * which the constructor prefills with a free one. AddGroupCommand validates the input and settles
 * the address: in advanced mode it is parsed from the field, otherwise a free one is picked
 * afresh. It then adds a ZdbGroup, saves and preloads the context, reports success and closes. A
 * single-tap guard stops overlapping runs; every failed path releases it before returning.
 */
using Syrivan.Smart.Common;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.Localization;
using Syrivan.Smart.Services;
using Syrivan.Zdb;
using Syrivan.Zdb.Models;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Xamarin.Forms;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Syrivan.Smart.ViewModels
{
    public class ManageGroupAddViewModel : ViewModelBase
    {
        private string name;

        public bool IsAdvancedMode => SettingsStorageService.IsAdvancedMode;

        private ZdbZone ActiveZone => App.GetActiveZone();

        private ZdbContext DbContext => App.GetDbContext();

        public string Icon
        {
            get => icon;
            set
            {
                SetProperty(ref icon, value);
                // IconResource is derived from Icon, so it needs its own change notification or a
                // bound image would keep showing the old icon.
                OnPropertyChanged(nameof(IconResource));
            }
        }

        public string IconResource => IconHelper.GetPlaceIconResourcePath(Icon);

        public string Name
        {
            get => name;
            set => SetProperty(ref name, value);
        }

        public string Description { get; set; }

        /// <summary>
        /// Builds a new list on each read; its two strings must match the ones GroupTypeString
        /// maps.
        /// </summary>
        public List<string> GroupTypes => new List<string> { "Configuration", "Control" };
        /// <summary>
        /// Any value other than exactly "Configuration", null included, makes the group a control
        /// group. The setter raises no change notification.
        /// </summary>
        public string GroupTypeString
        {
            get => isConfigurationGroup ? "Configuration" : "Control";
            set => isConfigurationGroup = (value == "Configuration");
        }

        public bool IsHidden { get; set; }

        public string MeshAddress { get; set; }

        /// <summary>
        /// New groups start with the first place icon; First throws if that list is empty.
        /// </summary>
        private string icon = IconHelper.GetPlaceIcons().First();
        private bool isConfigurationGroup = true;

        /// <summary>
        /// Held as a field because the AddGroupCommand getter builds a new Command on every read.
        /// This shared enforcer is what ties all those instances together.
        /// </summary>
        private readonly SingleTapEnforcer addGroupSingleTap = new SingleTapEnforcer();

        public ManageGroupAddViewModel()
        {
            // Prefills the address for display, formatted as at least four uppercase hex digits,
            // so 0x1A becomes "0x001A".
            // When no address is free the field stays empty and adding reports the maximum count.
            try
            {
                MeshAddress = "0x" + MeshAddressHelper.GetFreeGroupAddress(ActiveZone).ToString("X04");
            }
            catch
            {
                MeshAddress = string.Empty;
            }
        }

        public Command AddGroupCommand
        {
            get
            {
                return new Command(async () =>
                {
                    // A tap that arrives while an earlier run still holds the guard is ignored.
                    if (!addGroupSingleTap.TryEnter())
                        return;

                    if (string.IsNullOrWhiteSpace(Name))
                    {
                        await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleMissingInput"), Translator.GetFormattedString("AlertMessageCannotBeBlank", Translator.GetString("FieldName")));
                        addGroupSingleTap.Leave();
                        return;
                    }

                    ushort nwkAddress;

                    if (SettingsStorageService.IsAdvancedMode)
                    {
                        if (string.IsNullOrWhiteSpace(MeshAddress))
                        {
                            await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleMissingInput"), Translator.GetFormattedString("AlertMessageCannotBeBlank", Translator.GetString("FieldNetworkAddress")));
                            addGroupSingleTap.Leave();
                            return;
                        }
                        // The prefix check is case-sensitive, so "0X1A" is rejected here.
                        if (!MeshAddress.StartsWith("0x"))
                        {
                            await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleInvalidInput"), Translator.GetFormattedString("AlertMessageNotValidHexadecimal", Translator.GetString("FieldNetworkAddress")));
                            addGroupSingleTap.Leave();
                            return;
                        }
                        try
                        {
                            // Parses the digits after the prefix. For example, "0x001A" gives 26.
                            // Non-hex characters, an empty remainder or a value above 0xFFFF
                            // throw, and the catch turns that into an alert.
                            nwkAddress = Convert.ToUInt16(MeshAddress.Substring(2), 16);
                        }
                        catch
                        {
                            await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleInvalidInput"), Translator.GetFormattedString("AlertMessageNotValid16bHexadecimal", Translator.GetString("FieldNetworkAddress")));
                            addGroupSingleTap.Leave();
                            return;
                        }
                        // Two checks run in order: first the address must lie in the group range,
                        // then it must not already be used in the active zone.
                        if (!MeshAddressHelper.ValidateGroupAddressRange(nwkAddress))
                        {
                            await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleInvalidInput"), Translator.GetFormattedString("AlertMessageNotValidGroupNetworkAddress", Translator.GetString("FieldNetworkAddress")));
                            addGroupSingleTap.Leave();
                            return;
                        }
                        if (!MeshAddressHelper.ValidateFreeGroupAddress(ActiveZone, nwkAddress))
                        {
                            await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageNetworkAddressAlreadyInUse"));
                            addGroupSingleTap.Leave();
                            return;
                        }
                    }
                    else
                    {
                        try
                        {
                            // In basic mode the address field is ignored. A free address is looked
                            // up again at save time, so it may differ from the one prefilled by
                            // the constructor.
                            nwkAddress = MeshAddressHelper.GetFreeGroupAddress(ActiveZone);
                        }
                        catch
                        {
                            await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageMaximumGroupCountReached"));
                            addGroupSingleTap.Leave();
                            return;
                        }
                    }

                    try
                    {
                        // New groups get a fresh Guid and are not favorites. FinalState starts
                        // false.
                        var group = new ZdbGroup
                        {
                            GroupId = Guid.NewGuid(),
                            Name = Name,
                            Description = Description,
                            Icon = Icon,
                            IsFavorite = false,
                            IsConfigurationGroup = isConfigurationGroup,
                            IsHidden = IsHidden,
                            MeshAddress = nwkAddress,
                            FinalState = false,
                            Zone = ActiveZone
                        };
                        await DbContext.Groups.AddAsync(group);
                        await DbContext.SaveChangesAsync();
                        // Preload runs only after SaveChangesAsync has completed without throwing.
                        DbContext.Preload();
                    }
                    catch (Exception ex)
                    {
                        // Errors from adding, saving or preloading are sent to crash reporting and
                        // shown with their message. The guard is then released so the user can try
                        // again.
                        Crashes.TrackError(ex);
                        await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetFormattedString("AlertMessageAddNewGroupFailed", ex.Message));
                        addGroupSingleTap.Leave();
                        return;
                    }

                    // Reached only on success. The guard is not released here because the view
                    // closes.
                    Analytics.TrackEvent("Group Created");
                    await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleSuccess"), Translator.GetFormattedString("AlertMessageAddNewGroupSuccessful", Name));
                    Close();
                });
            }
        }
    }
}
