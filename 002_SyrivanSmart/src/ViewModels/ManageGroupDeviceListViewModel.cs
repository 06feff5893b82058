/*
 * Shows the devices that belong to DbModel and changes that membership. Devices is rebuilt from
 * DbModel.GroupDevices, and on appearing only when the context's save count has moved. Remove,
 * force remove and add-from-another-group each confirm with the user, call UpdateMembershipAsync
 * and then reload. UpdateMembershipAsync, which the add page also uses, sends a group
 * configuration request to each groupable device and waits for its answer. Only after every device
 * has answered does it write the join rows and save the zone database, all under one busy popup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AppCenter.Crashes;
using Syrivan.BradeFen;
using Syrivan.BradeFen.Command;
using Syrivan.BradeFen.Process;
using Syrivan.Smart.Common;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.Localization;
using Syrivan.Smart.Services;
using Syrivan.Zdb;
using Syrivan.Zdb.Models;
using Xamarin.Forms;

namespace Syrivan.Smart.ViewModels
{
    /// <summary>
    /// View model for the member devices of a group. Members are added and removed on the devices
    /// over the mesh and then in the zone database; identify, information and reboot are the
    /// device list's own commands.
    /// </summary>
    public class ManageGroupDeviceListViewModel : ViewModelBase
    {
        /// <summary>
        /// Timeout handed to MeshService.EnsureConnected before any request is sent; the add page
        /// uses it through UpdateMembershipAsync as well.
        /// </summary>
        public const int ConnectionTimeout = 3000;
        /// <summary>
        /// Retry count given to each RequestResponseProcess; whatever makes NextAsync throw, the
        /// update stops at that device.
        /// </summary>
        public const int RetryCount = 6;

        /// <summary>
        /// Static so the static UpdateMembershipAsync can use it; the service and context are read
        /// from App on each access.
        /// </summary>
        static MeshService MeshService => App.GetMeshService();
        static ZdbContext DbContext => App.GetDbContext();

        readonly ManageDeviceListViewModel deviceList = new ManageDeviceListViewModel();
        /// <summary>
        /// With SaveCount at 0 on the first visit, -1 &lt; 0 causes a load and records 0. A later
        /// visit with no save in between skips the rebuild.
        /// </summary>
        int currentSaveCount = -1;

        /// <summary>
        /// Raised just before and just after Devices is replaced, so a subscribed view can bracket
        /// the swap of its items source.
        /// </summary>
        public event EventHandler ItemsSourceChanging;
        public event EventHandler ItemsSourceChanged;

        public ZdbGroup DbModel { get; set; }

        VerboseObservableCollection<ManageGroupDeviceListItemViewModel> devices;
        public VerboseObservableCollection<ManageGroupDeviceListItemViewModel> Devices
        {
            get => devices;
            set
            {
                SetProperty(ref devices, value);
                OnPropertyChanged(nameof(IsEmpty));
            }
        }
        public bool IsEmpty => devices?.Count == 0;

        public void ReloadDevices()
        {
            ItemsSourceChanging?.Invoke(this, new EventArgs());
            // Each join row's Device is wrapped, so the list shows exactly what
            // DbModel.GroupDevices holds at call time, in that order.
            Devices = new VerboseObservableCollection<ManageGroupDeviceListItemViewModel>(DbModel.GroupDevices.Select(x => new ManageGroupDeviceListItemViewModel(x.Device)));
            ItemsSourceChanged?.Invoke(this, new EventArgs());
        }

        public void OnAppearing()
        {
            // Rebuilt only when the database has been saved since the last load, for example after
            // devices were added on the add page.
            if (currentSaveCount < DbContext.SaveCount)
            {
                ReloadDevices();
                currentSaveCount = DbContext.SaveCount;
            }
        }

        /// <summary>
        /// These pass straight through to the device list's commands, which take
        /// ManageDeviceListItemViewModel; group items qualify because they derive from that type.
        /// </summary>
        public Command<ManageDeviceListItemViewModel> DeviceIdentifyCommand => deviceList.DeviceIdentifyCommand;
        public Command<ManageDeviceListItemViewModel> DeviceInformationCommand => deviceList.DeviceInformationCommand;
        public Command<ManageDeviceListItemViewModel> RebootCommand => deviceList.RebootCommand;

        /// <summary>
        /// Each read builds a new Command that changes the device over the mesh before the
        /// database.
        /// </summary>
        public Command<ManageGroupDeviceListItemViewModel> DeviceRemoveCommand => RemoveCommand(true);

        /// <summary>
        /// Removes the membership from the database only, for a device that no longer answers.
        /// </summary>
        public Command<ManageGroupDeviceListItemViewModel> DeviceForceRemoveCommand => RemoveCommand(false);

        /// <summary>
        /// viaMesh picks the mesh-then-database update or the database-only one. After a confirmed
        /// removal the list is reloaded whatever UpdateMembershipAsync returned.
        /// </summary>
        Command<ManageGroupDeviceListItemViewModel> RemoveCommand(bool viaMesh) => new Command<ManageGroupDeviceListItemViewModel>(async (deviceItem) =>
        {
            if (!await AlertService.DisplayYesNoAsync(Translator.GetString("AlertTitleConfirmation"), Translator.GetString("AlertMessageConfirmDeviceGroupMembershipRemoval")))
                return;

            await UpdateMembershipAsync(DbModel, new[] { deviceItem.DbModel }, BsGroupConfigOperation.Delete, viaMesh);
            ReloadDevices();
        });

        public Command AddDevicesFromAnotherGroupCommand => new Command(async () =>
        {
            ZdbGroup group;
            try
            {
                // Cancelling the group picker throws TaskCanceledException, which ends the command
                // with nothing changed.
                group = await SelectPopupHelper.ShowGroupSelectAsync(new GroupSelectPopupViewModel(), true);
            }
            catch (TaskCanceledException)
            {
                return;
            }

            // Devices that already belong to this group are left out.
            var devices = group.GroupDevices.Select(x => x.Device).Where(x => !DbModel.GroupDevices.Any(y => y.DeviceId == x.DeviceId)).ToList();

            // The first matching check wins: an empty source group, then two configuration groups,
            // then a device held by another configuration group. The emptiness test counts the
            // source group's full membership, taken before this group's members were filtered out.
            string error = null;
            if (group.GroupDevices.Count == 0)
                error = "AlertMessageSelectedGroupIsEmpty";
            else if (DbModel.IsConfigurationGroup && group.IsConfigurationGroup)
                error = "AlertMessageUnableToAddDevicesFromAnotherConfigurationGroup";
            else if (IsInAnotherConfigurationGroup(DbModel, devices))
                error = "AlertMessageUnableToAddDevicesFromTheSelectedGroupBecauseOfDeviceBelongingToAnotherConfigurationGroup";

            if (error != null)
            {
                await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString(error));
                return;
            }

            if (!await AlertService.DisplayYesNoAsync(Translator.GetString("AlertTitleConfirmation"), Translator.GetFormattedString("AlertMessageConfirmAddingDevicesToGroupFrom", group.Name)))
                return;

            // The list is reloaded after the call whether or not the update succeeded.
            await UpdateMembershipAsync(DbModel, devices, BsGroupConfigOperation.Add);
            ReloadDevices();
        });

        /// <summary>
        /// A device belongs to one configuration group at most.
        /// </summary>
        internal static bool IsInAnotherConfigurationGroup(ZdbGroup group, IEnumerable<ZdbDevice> devices)
        {
            // Returns false at once when the target is not a configuration group. Otherwise a
            // single membership in a different configuration group makes it true; membership in
            // the target itself is skipped by the GroupId test. Example: target configuration
            // group 4 and a device in groups 4 and 7 gives true if 7 is a configuration group and
            // false if 7 is a plain group.
            return group.IsConfigurationGroup &&
                devices.Any(device => device.GroupDevices.Any(x => x.Group.IsConfigurationGroup && x.GroupId != group.GroupId));
        }

        /// <summary>
        /// Adds the devices to the group or deletes them from it: first on each groupable device
        /// (unless only the database is to change), then in the zone database. Stops at the first
        /// device that does not answer; returns whether all was done.
        /// </summary>
        internal static async Task<bool> UpdateMembershipAsync(ZdbGroup group, IList<ZdbDevice> devices, BsGroupConfigOperation operation, bool viaMesh = true)
        {
            // The popup goes up before connecting, and the finally hides it on every return. Error
            // alerts are shown while it is still up.
            BusyPopupViewModel busyPopup = new BusyPopupViewModel(Translator.GetString("StatusMessageConnecting"));
            await BusyPopupHelper.ShowAsync(busyPopup, true);
            try
            {
                if (viaMesh)
                {
                    MeshSession meshSession = await MeshService.EnsureConnected(ConnectionTimeout);
                    // A null session ends the update before any request is sent or row is written.
                    if (meshSession == null)
                    {
                        await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageConnectionFailed"));
                        return false;
                    }

                    // Devices that cannot hold a group membership change in the database only.
                    var groupableDevices = devices.Where(x => ProfileInformationHelper.IsGroupable(x.ProfileId)).ToList();
                    for (int i = 0; i < groupableDevices.Count; ++i)
                    {
                        // Progress counts only groupable devices: with two of five devices
                        // groupable, the arguments are 1 and then 2, each against a total of 2.
                        busyPopup.Message = Translator.GetFormattedString("StatusMessageUpdatingDeviceGroupMembershipWithProgress", i + 1, groupableDevices.Count);
                        // Each request addresses the device by mesh address and carries the
                        // operation and the group's mesh address. The handler is attached to
                        // BsGroupConfigResponseReceived for the wait and detached again, and only
                        // a response whose Operation matches is accepted.
                        var process = new RequestResponseProcess<BsGroupConfigResponseCommand>(meshSession,
                            new BsGroupConfigRequestCommand(groupableDevices[i].MeshAddress, operation, group.MeshAddress),
                            (session, handler) => session.BsGroupConfigResponseReceived += handler,
                            (session, handler) => session.BsGroupConfigResponseReceived -= handler,
                            response => response.Operation == operation,
                            RetryCount, 500);
                        try
                        {
                            await process.NextAsync();
                        }
                        catch
                        {
                            // Any exception stops the run here. Devices earlier in the list keep
                            // their new membership on the mesh, and no database row is written.
                            await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageDeviceNotResponding"));
                            return false;
                        }
                    }
                }

                busyPopup.Message = Translator.GetString("StatusMessageUpdatingZoneDatabase");
                try
                {
                    // The loop takes every device passed in, groupable or not, so non-groupable
                    // devices still gain or lose their row. For Delete, Single throws when the
                    // group holds no row, or more than one, for the device, and the catch below
                    // reports it.
                    foreach (var device in devices)
                    {
                        if (operation == BsGroupConfigOperation.Add)
                            DbContext.GroupDevices.Add(new ZdbGroupDevice { DeviceId = device.DeviceId, GroupId = group.GroupId });
                        else
                            DbContext.GroupDevices.Remove(group.GroupDevices.Single(x => x.DeviceId == device.DeviceId));
                    }
                    await DbContext.SaveChangesAsync();
                    // Preload runs only after a successful save.
                    DbContext.Preload();
                }
                catch (Exception exception)
                {
                    // The exception goes to App Center, and its message is shown to the user.
                    Crashes.TrackError(exception);
                    await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetFormattedString("AlertMessageGroupMembershipUpdateFailed", exception.Message));
                    return false;
                }
            }
            finally
            {
                await BusyPopupHelper.HideAsync(true);
            }
            return true;
        }
    }
}
