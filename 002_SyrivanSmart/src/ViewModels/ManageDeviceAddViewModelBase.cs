/*
 * Supplies what both add pages share: zone, mesh service and database looked up from App on each
 * access, an optional group picked from a popup, a control request over an ensured session, and
 * the add of one device. AddDeviceAsync runs three steps, each announced in the busy popup the
 * caller shows and hides: query the device's information, write the zone's mesh name, password,
 * LTK, a free address and the group address through a stepwise process, then store the device and
 * any group link in the database.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AppCenter.Crashes;
using Xamarin.Forms;
using Syrivan.BradeFen;
using Syrivan.BradeFen.Command;
using Syrivan.BradeFen.Process;
using Syrivan.Smart.Common;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.Localization;
using Syrivan.Smart.Models;
using Syrivan.Smart.Services;
using Syrivan.Zdb;
using Syrivan.Zdb.Models;

namespace Syrivan.Smart.ViewModels
{
    /// <summary>
    /// What the direct and the mesh add pages share: the group to assign, control requests to
    /// factory-new devices, and adding one device to the active zone.
    /// </summary>
    public abstract class ManageDeviceAddViewModelBase : ViewModelBase
    {
        /// <summary>
        /// Milliseconds, 10 seconds, given to every EnsureConnected call on the add pages.
        /// </summary>
        protected const int ConnectionTimeout = 10000;

        protected ZdbZone ActiveZone => App.GetActiveZone();
        protected MeshService MeshService => App.GetMeshService();
        protected ZdbContext DbContext => App.GetDbContext();

        private ZdbGroup group;
        /// <summary>
        /// The chosen group is kept when assignment is switched off; it only takes effect while
        /// DoAssignGroup is true.
        /// </summary>
        private bool doAssignGroup;
        private readonly SingleTapEnforcer selectGroupSingleTap = new SingleTapEnforcer();

        public bool DoAssignGroup
        {
            get => doAssignGroup;
            set => SetProperty(ref doAssignGroup, value);
        }

        public string GroupIcon => group == null ? null : IconHelper.GetPlaceIconResourcePath(group.Icon);
        public string GroupName => group?.Name;

        public Command SelectGroupCommand => new Command(async () =>
        {
            if (!selectGroupSingleTap.TryEnter())
            {
                return;
            }

            try
            {
                // A cancelled popup throws TaskCanceledException, leaving the previous group in
                // place; Leave still runs after the catch.
                group = await SelectPopupHelper.ShowGroupSelectAsync(new GroupSelectPopupViewModel(), true);
                OnPropertyChanged(nameof(GroupIcon));
                OnPropertyChanged(nameof(GroupName));
            }
            catch (TaskCanceledException) { }

            selectGroupSingleTap.Leave();
        });

        /// <summary>
        /// Sends a control request over the current session to one device, or to all with
        /// uint.MaxValue; the request goes to every address, so only the device id selects.
        /// </summary>
        protected async Task SendControlAsync(uint deviceId, BsControlOperation operation)
        {
            var busyPopup = new BusyPopupViewModel(Translator.GetString("StatusMessageConnecting"));
            await BusyPopupHelper.ShowAsync(busyPopup);
            try
            {
                var session = await MeshService.EnsureConnected(ConnectionTimeout);
                if (session == null)
                {
                    await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageConnectionFailed"));
                    return;
                }

                await session.SendCommandAsync(new BsControlRequestCommand(MeshAddress.Broadcast, deviceId, operation));
            }
            catch (Exception ex)
            {
                // The exception's message is shown to the user; nothing is tracked in App Center
                // here.
                await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetFormattedString("AlertMessageDeviceCommunicationError", ex.Message));
            }
            finally
            {
                await BusyPopupHelper.HideAsync();
            }
        }

        /// <summary>
        /// Reads the device's ids and profile, moves it onto the zone's mesh with a free address
        /// (and the assigned group), then stores it in the zone. The ids are read first, as the
        /// device no longer answers on the factory mesh once its new mesh information applies.
        /// Shows an alert and returns false when a step fails.
        /// </summary>
        protected async Task<bool> AddDeviceAsync(MeshSession session, BusyPopupViewModel busyPopup, uint deviceId, int number, int count)
        {
            // Used both in messages and as the new device's initial name.
            var deviceIdString = deviceId.ToString("X08");
            // Read once, so the mesh write and the group link below use the same group even if the
            // toggle changes mid-add.
            var assignedGroup = DoAssignGroup ? group : null;

            // For the first of two devices this message carries its id with 1 and 2.
            busyPopup.Message = Translator.GetFormattedString("StatusMessageQueryingDevicePropertiesForWithProgress", deviceIdString, number, count);
            DeviceInformationQueryResult information;
            try
            {
                information = await ObjectInformationService.QueryDeviceInformationAsync(session, deviceId);
            }
            catch
            {
                await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetFormattedString("AlertMessageDevicePropertyQueryFailedFor", deviceIdString));
                return false;
            }

            busyPopup.Message = Translator.GetFormattedString("StatusMessageSettingMeshInformationForWithProgress", deviceIdString, number, count);
            ushort meshAddress;
            try
            {
                // The same address is written to the device and stored in its record.
                meshAddress = MeshAddressHelper.GetFreeDeviceAddress(ActiveZone);
                // 0 is passed as the group address when none is assigned.
                using (var process = new BsMeshInformationSetProcess(session, deviceId, ActiveZone.MeshName, ActiveZone.MeshPassword, ActiveZone.MeshLtk, meshAddress, assignedGroup?.MeshAddress ?? 0))
                {
                    // The process is advanced by NextAsync until it returns false; an exception
                    // from any step, or from picking the address, reaches the catch below.
                    while (await process.NextAsync())
                    {
                    }
                }
            }
            catch
            {
                await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetFormattedString("AlertMessageDeviceAddMeshInformationSetFailedFor", deviceIdString));
                return false;
            }

            busyPopup.Message = Translator.GetString("StatusMessageAddingToZoneDatabase");
            try
            {
                // The device record starts with its hex id as name and its profile's default icon.
                DbContext.Devices.Add(new ZdbDevice
                {
                    DeviceId = deviceId,
                    Name = deviceIdString,
                    Icon = ProfileInformationHelper.GetDefaultIcon(information.ProfileId),
                    ManufacturerId = information.ManufacturerId,
                    ProductId = information.ProductId,
                    ProfileId = information.ProfileId,
                    FirmwareVersion = information.FirmwareVersion,
                    MeshAddress = meshAddress,
                    Zone = ActiveZone
                });
                if (assignedGroup != null)
                {
                    DbContext.GroupDevices.Add(new ZdbGroupDevice { DeviceId = deviceId, GroupId = assignedGroup.GroupId });
                }
                await DbContext.SaveChangesAsync();
                // Preload runs only after a successful save.
                DbContext.Preload();
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
                // By now the mesh information has already been written, so the device carries the
                // zone's settings even though saving its record failed.
                await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetFormattedString("AlertMessageDeviceAddSaveToDatabaseFailedFor", deviceIdString));
                return false;
            }

            // True lets the caller move on to the next device.
            return true;
        }
    }
}
