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
using Microsoft.AppCenter.Crashes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Syrivan.Smart.ViewModels
{
    /// <summary>
    /// Finds devices that answer on the zone's mesh at an address no device of the zone database
    /// uses (missing from the database, or stored under another address), and brings the selected
    /// ones back into the zone database.
    /// </summary>
    public class ManageTroubleshootOrphanedDeviceRecoveryViewModel : ViewModelBase
    {
        /// <summary>
        /// All times in milliseconds; DiscoveryTime is how long answers to the broadcast are
        /// collected.
        /// </summary>
        const int ConnectionTimeout = 5000;
        const int DiscoveryTime = 3000;
        const int RetryCount = 10;

        MeshService MeshService => App.GetMeshService();
        ZdbZone ActiveZone => App.GetActiveZone();
        ZdbContext DbContext => App.GetDbContext();

        VerboseObservableCollection<ManageTroubleshootOrphanedDeviceRecoveryItemViewModel> devices;
        public VerboseObservableCollection<ManageTroubleshootOrphanedDeviceRecoveryItemViewModel> Devices
        {
            get => devices;
            set
            {
                SetProperty(ref devices, value);
                OnPropertyChanged(nameof(IsEmpty));
            }
        }

        public bool IsEmpty => devices?.Count == 0;

        bool isInitialized;
        SingleTapEnforcer singleTapEnforcer = new SingleTapEnforcer();

        public void OnAppearing()
        {
            if (!isInitialized)
            {
                // Set before the refresh runs, so later appearances never refresh again, even if
                // this one fails.
                isInitialized = true;
                RefreshCommand.Execute(null);
            }
        }

        async Task<MeshSession> ConnectAsync()
        {
            var session = await MeshService.EnsureConnected(ConnectionTimeout);
            if (session == null)
                await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageConnectionFailed"));
            return session;
        }

        /// <summary>
        /// Broadcasts a status request and lists the device addresses that answer and that no
        /// device of the active zone uses.
        /// </summary>
        public Command RefreshCommand => new Command(async () =>
        {
            // The same guard covers refresh and recovery, so only one of them runs at a time.
            if (!singleTapEnforcer.TryEnter())
                return;

            var busyPopup = new BusyPopupViewModel(Translator.GetString("StatusMessageConnecting"));
            await BusyPopupHelper.ShowAsync(busyPopup);

            try
            {
                var session = await ConnectAsync();
                if (session == null)
                    return;

                busyPopup.Message = Translator.GetString("StatusMessageDiscovering");

                // A set, so a device that answers more than once is listed once; locked because
                // answers arrive through the session event while this method runs.
                var addresses = new HashSet<ushort>();
                void OnStatusReceived(object sender, ResponseReceivedEventArgs<DeviceStatusResponseCommand> e)
                {
                    lock (addresses)
                    {
                        addresses.Add(e.Command.SourceAddress);
                    }
                }

                session.DeviceStatusResponseReceived += OnStatusReceived;
                try
                {
                    await session.SendCommandAsync(new DeviceStatusRequestCommand(MeshAddress.Broadcast, 10));
                    // Answers are collected for 3 seconds; later ones are lost once the handler is
                    // removed.
                    await Task.Delay(DiscoveryTime);
                }
                catch (Exception ex)
                {
                    await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetFormattedString("AlertMessageDeviceCommunicationError", ex.Message));
                    return;
                }
                finally
                {
                    // Unsubscribed on every path, including a failed send.
                    session.DeviceStatusResponseReceived -= OnStatusReceived;
                }

                lock (addresses)
                {
                    // Keeps addresses in the device range that no device of the active zone uses,
                    // sorted ascending.
                    Devices = new VerboseObservableCollection<ManageTroubleshootOrphanedDeviceRecoveryItemViewModel>(addresses
                        .Where(x => MeshAddressHelper.ValidateDeviceAddressRange(x) && !ActiveZone.Devices.Any(y => y.MeshAddress == x))
                        .OrderBy(x => x)
                        .Select(x => new ManageTroubleshootOrphanedDeviceRecoveryItemViewModel(x)));
                }

                // The count is shown even when nothing was found.
                await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleInformation"), Translator.GetFormattedString("AlertMessageDiscoveredOrphanedDevices", Devices.Count));
            }
            finally
            {
                await BusyPopupHelper.HideAsync();
                singleTapEnforcer.Leave();
            }
        });

        /// <summary>
        /// For each selected address: reads the device id, its information and its groups from the
        /// device, then moves the zone's device entry to that address, or adds the device and its
        /// group memberships.
        /// </summary>
        public Command<IEnumerable<ManageTroubleshootOrphanedDeviceRecoveryItemViewModel>> RecoverOrphanedDevicesCommand =>
            new Command<IEnumerable<ManageTroubleshootOrphanedDeviceRecoveryItemViewModel>>(async deviceItems =>
        {
            // Null entries are dropped; an empty selection is reported before the guard is taken,
            // so no Leave is needed.
            var items = deviceItems.Where(x => x != null).ToList();
            if (items.Count == 0)
            {
                await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleInvalidSelection"), Translator.GetString("AlertMessageSelectDevicesToRecover"));
                return;
            }

            if (!singleTapEnforcer.TryEnter())
                return;

            var busyPopup = new BusyPopupViewModel(Translator.GetString("StatusMessageConnecting"));
            await BusyPopupHelper.ShowAsync(busyPopup);

            try
            {
                var session = await ConnectAsync();
                if (session == null)
                    return;

                foreach (var item in items)
                {
                    busyPopup.Message = Translator.GetString("StatusMessageQueryingDeviceInformation");

                    uint deviceId;
                    DeviceInformationQueryResult information;
                    var groupAddresses = new List<ushort>();
                    try
                    {
                        var idProcess = new RequestResponseProcess<BsPropertyQueryResponseCommand>(
                            session,
                            new BsPropertyQueryRequestCommand(item.MeshAddress, uint.MaxValue, BsPropertyType.ManufacturerId),
                            (s, handler) => s.BsPropertyQueryResponseReceived += handler,
                            (s, handler) => s.BsPropertyQueryResponseReceived -= handler,
                            response => response.SourceAddress == item.MeshAddress && response.PropertyType == BsPropertyType.ManufacturerId,
                            RetryCount,
                            500);
                        await idProcess.NextAsync();
                        deviceId = idProcess.ResponseCommand.DeviceId;

                        information = await ObjectInformationService.QueryDeviceInformationAsync(session, deviceId);

                        // The device lists its groups by index until it answers with no group.
                        for (byte index = 0; index < BsGroupQueryRequestCommand.MaxSupportedGroupCountIndex; index++)
                        {
                            var groupProcess = new RequestResponseProcess<BsGroupQueryResponseCommand>(
                                session,
                                new BsGroupQueryRequestCommand(item.MeshAddress, index),
                                (s, handler) => s.BsGroupQueryResponseReceived += handler,
                                (s, handler) => s.BsGroupQueryResponseReceived -= handler,
                                response => response.SourceAddress == item.MeshAddress,
                                RetryCount,
                                500);
                            await groupProcess.NextAsync();

                            var groupAddress = groupProcess.ResponseCommand.GroupAddress;
                            if (groupAddress == BsGroupQueryResponseCommand.InvalidGroupAddress)
                                break;
                            if (groupAddress != BsGroupQueryResponseCommand.EmptyGroupAddress)
                                groupAddresses.Add(groupAddress);
                        }
                    }
                    catch
                    {
                        // Any failed query ends the whole recovery; items handled before this one
                        // stay saved, and Preload and Close are skipped.
                        await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageDeviceNotResponding"));
                        return;
                    }

                    busyPopup.Message = Translator.GetString("StatusMessageUpdatingZoneDatabase");

                    // A device the zone holds under another address only moves to the address it
                    // answers at; its group memberships stay as stored.
                    var device = ActiveZone.Devices.SingleOrDefault(x => x.DeviceId == deviceId);
                    if (device != null)
                    {
                        device.MeshAddress = item.MeshAddress;
                        // Saved per item, so a later failure does not undo this move.
                        await DbContext.SaveChangesAsync();
                        continue;
                    }

                    device = new ZdbDevice
                    {
                        DeviceId = deviceId,
                        Name = $"{ProfileInformationHelper.GetName(information.ProfileId)} {deviceId:X08}",
                        Icon = ProfileInformationHelper.GetDefaultIcon(information.ProfileId),
                        ManufacturerId = information.ManufacturerId,
                        ProductId = information.ProductId,
                        ProfileId = information.ProfileId,
                        FirmwareVersion = information.FirmwareVersion,
                        MeshAddress = item.MeshAddress,
                        Zone = ActiveZone
                    };

                    try
                    {
                        DbContext.Devices.Add(device);
                        await DbContext.SaveChangesAsync();
                    }
                    catch (Exception ex)
                    {
                        Crashes.TrackError(ex);
                        // The failed entity is taken back out of the context so a later save does
                        // not try to add it again.
                        DbContext.Devices.Remove(device);

                        await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetFormattedString("AlertMessageDeviceRecoveryFailedUnableToAddDeviceObjectFor", item.MeshAddressString));
                        return;
                    }

                    foreach (var groupAddress in groupAddresses)
                    {
                        // Groups are found by mesh address in the active zone; an unknown one is
                        // warned about and skipped, not created.
                        var group = ActiveZone.Groups.SingleOrDefault(x => x.MeshAddress == groupAddress);
                        if (group == null)
                        {
                            await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleWarning"), Translator.GetFormattedString("AlertMessageGroupDoesNotExistSkippingAddingGroupMembership", $"0x{groupAddress:X04}"));
                            continue;
                        }

                        var groupDevice = new ZdbGroupDevice { DeviceId = deviceId, GroupId = group.GroupId };
                        try
                        {
                            DbContext.GroupDevices.Add(groupDevice);
                            await DbContext.SaveChangesAsync();
                        }
                        catch (Exception ex)
                        {
                            Crashes.TrackError(ex);
                            // Taken back out of the context, as with the device above.
                            DbContext.GroupDevices.Remove(groupDevice);

                            await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetFormattedString("AlertMessageDeviceRecoveryFailedUnableToAddGroupMembershipObjectFor", item.MeshAddressString));
                            return;
                        }
                    }
                }

                // Reloads once, after all items are saved.
                DbContext.Preload();
            }
            finally
            {
                await BusyPopupHelper.HideAsync();
                singleTapEnforcer.Leave();
            }

            // Reached only when every item finished; the early returns still hide the popup and
            // free the guard in finally.
            await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleInformation"), Translator.GetString("AlertMessageOrphanedDeviceRecoverySuccessful"));
            Close();
        });
    }
}
