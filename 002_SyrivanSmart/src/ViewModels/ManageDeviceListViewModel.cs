/*
 * Shows the active zone's devices as a list and runs actions on each device against the mesh
 * network and the zone database. ReloadDevices rebuilds the list. OnAppearing calls it only when
 * the database save counter has moved on since the last load, and both delete commands call it
 * when they finish. The network commands share one pattern: show a busy popup, connect through
 * MeshService, warn first if the device's profile is low power, send the request, report failures
 * in an alert, and hide the popup in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.AppCenter.Crashes;
using Microsoft.EntityFrameworkCore;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Syrivan.BradeFen;
using Syrivan.BradeFen.Command;
using Syrivan.BradeFen.Process;
using Syrivan.Smart.Common;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.Localization;
using Syrivan.Smart.Services;
using Syrivan.Zdb;
using Syrivan.Zdb.Models;

namespace Syrivan.Smart.ViewModels {
    public class ManageDeviceListViewModel : ViewModelBase {
        /// <summary>
        /// Passed to MeshService.EnsureConnected by every network command; a null session
        /// afterwards counts as a connection failure.
        /// </summary>
        const int ConnectionTimeout = 5000;
        /// <summary>
        /// Retry count for the kickout request only; the fast-mode exchanges pass 3 in the same
        /// argument position.
        /// </summary>
        const int KickoutRetryCount = 10;

        /// <summary>
        /// Both events are raised by ReloadDevices, one immediately before and one immediately
        /// after Devices is replaced.
        /// </summary>
        public event EventHandler ItemsSourceChanging;
        public event EventHandler ItemsSourceChanged;

        /// <summary>
        /// Database save counter at the last reload. Starting at -1 makes the first OnAppearing
        /// reload whenever SaveCount is zero or more.
        /// </summary>
        int currentSaveCount = -1;

        VerboseObservableCollection<ManageDeviceListItemViewModel> devices = null;
        public VerboseObservableCollection<ManageDeviceListItemViewModel> Devices {
            get { return devices; }
            set {
                SetProperty(ref devices, value);
                // IsEmpty depends on the collection, so its change is announced along with
                // Devices.
                OnPropertyChanged(nameof(IsEmpty));
            }
        }

        /// <summary>
        /// False, not true, while devices is still null: null == 0 evaluates to false, so the empty
        /// state shows only after a load yields zero items.
        /// </summary>
        public bool IsEmpty => devices?.Count == 0;

        VerboseObservableCollection<FilterGroupViewModel> filterGroupSource;
        public VerboseObservableCollection<FilterGroupViewModel> FilterGroupSource {
            get { return filterGroupSource; }
            set {
                SetProperty(ref filterGroupSource, value);
            }
        }

        ObservableCollection<object> filterSelectedGroups = new ObservableCollection<object>();
        public ObservableCollection<object> FilterSelectedGroups {
            get { return filterSelectedGroups; }
            set {
                SetProperty(ref filterSelectedGroups, value);
            }
        }

        /// <summary>
        /// These read from App on every access instead of caching, so each use gets whatever zone,
        /// mesh service and context App returns at that moment.
        /// </summary>
        ZdbZone ActiveZone => App.GetActiveZone();
        MeshService MeshService => App.GetMeshService();
        ZdbContext DbContext => App.GetDbContext();

        /// <summary>
        /// Filter groups are built once here from the zone's groups; ReloadDevices doesn't rebuild
        /// them.
        /// </summary>
        public ManageDeviceListViewModel() {
            FilterGroupSource = new VerboseObservableCollection<FilterGroupViewModel>(
                ActiveZone.Groups.Select(x => new FilterGroupViewModel(x))
            );
        }

        public void ReloadDevices() {
            ItemsSourceChanging?.Invoke(this, new EventArgs());

            // Each reload wraps every device of the zone in a new item view model and replaces the
            // whole collection rather than editing it.
            Devices = new VerboseObservableCollection<ManageDeviceListItemViewModel>(ActiveZone.Devices.Select(x => new ManageDeviceListItemViewModel(x)));
            ItemsSourceChanged?.Invoke(this, new EventArgs());
        }

        public async Task OnAppearing() {
            // The zone is handed to the mesh service on every appearance, before the reload check.
            await MeshService.SetPersistentZone(ActiveZone);

            // Example: the last reload happened at SaveCount 4 and the context is now at 6, so the
            // list is rebuilt and 6 is stored; at 6 again nothing reloads.
            if (currentSaveCount < DbContext.SaveCount) {
                ReloadDevices();
                currentSaveCount = DbContext.SaveCount;
            }
        }

        /// <summary>
        /// Properties like this create a new Command on each read. Identify sends a Commission
        /// control request to the device's mesh address without waiting for a reply.
        /// </summary>
        public Command<ManageDeviceListItemViewModel> DeviceIdentifyCommand => new Command<ManageDeviceListItemViewModel>(async(deviceItem) => {
#pragma warning disable IDE0059 // Unnecessary assignment of a value
            // Holds a send failure so its alert is shown after the catch block; exceptions from
            // the other steps propagate through finally.
            Exception ex = null;
#pragma warning restore IDE0059 // Unnecessary assignment of a value

            BusyPopupViewModel busyPopup = new BusyPopupViewModel(Translator.GetString("StatusMessageConnecting"));
            await BusyPopupHelper.ShowAsync(busyPopup);
            try {
                busyPopup.Message = Translator.GetString("StatusMessageConnecting");
                MeshSession session = await MeshService.EnsureConnected(ConnectionTimeout);
                // Returning here still runs the finally block, so the busy popup is hidden on
                // every exit.
                if (session == null) {
                    await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageConnectionFailed"));
                    return;
                }

                // For low-power profiles the user is told to wake the device and must dismiss that
                // alert before anything is sent.
                if (ProfileInformationHelper.IsLowPower(deviceItem.DbModel.ProfileId)) {
                    await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleInformation"), Translator.GetString("AlertMessageWakeUpDevice"));
                }

                try {
                    await session.SendCommandAsync(new BsControlRequestCommand(deviceItem.DbModel.MeshAddress, uint.MaxValue, BsControlOperation.Commission));
                }
                catch (Exception e) {
                    ex = e;
                }

                if (ex != null) {
                    await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetFormattedString("AlertMessageDeviceCommunicationError", ex.Message));
                }
            }
            finally {
                await BusyPopupHelper.HideAsync();
            }
        });

        /// <summary>
        /// Queries the device, then shows its stored information. For low-power devices the query
        /// is wrapped in enabling and later disabling fast mode; each of those exchanges waits for
        /// a property-set response whose type is CurrentFastMode.
        /// </summary>
        public Command<ManageDeviceListItemViewModel> DeviceInformationCommand => new Command<ManageDeviceListItemViewModel>(async (ManageDeviceListItemViewModel deviceItem) => {
            BusyPopupViewModel busyPopup = new BusyPopupViewModel(Translator.GetString("StatusMessageConnecting"));
            await BusyPopupHelper.ShowAsync(busyPopup);
            try {
                busyPopup.Message = Translator.GetString("StatusMessageConnecting");
                MeshSession meshSession = await MeshService.EnsureConnected(ConnectionTimeout);
                if (meshSession == null) {
                    await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageConnectionFailed"));
                    return;
                }

                if (ProfileInformationHelper.IsLowPower(deviceItem.DbModel.ProfileId)) {
                    await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleInformation"), Translator.GetString("AlertMessageWakeUpDevice"));
                }

                if (ProfileInformationHelper.IsLowPower(deviceItem.DbModel.ProfileId)) {
                    // Enable fast query (for 30 secs)
                    await new RequestResponseProcess<BsPropertySetResponseCommand>(
                        meshSession,
                        new BsPropertySetRequestCommand(deviceItem.DbModel.MeshAddress, BsPropertyType.CurrentFastMode, 30 * 1000),
                        (session, handler) => { session.BsPropertySetResponseReceived += handler; },
                        (session, handler) => { session.BsPropertySetResponseReceived -= handler; },
                        (response) => { return response.PropertyType == BsPropertyType.CurrentFastMode; },
                        3, 500
                    ).NextAsync();
                }

                busyPopup.Message = Translator.GetString("StatusMessageQueryingDeviceInformation");
                // Updates the device's database model from replies over the session; the display
                // step at the end reads that model.
                await ObjectInformationService.UpdateDeviceInformationAsync(meshSession, deviceItem.DbModel);

                // Skipped when the query throws, because control jumps to the catch; fast mode is
                // then left running for its 30 seconds.
                if (ProfileInformationHelper.IsLowPower(deviceItem.DbModel.ProfileId)) {
                    // Disable fast query
                    await new RequestResponseProcess<BsPropertySetResponseCommand>(
                        meshSession,
                        new BsPropertySetRequestCommand(deviceItem.DbModel.MeshAddress, BsPropertyType.CurrentFastMode, 0),
                        (session, handler) => { session.BsPropertySetResponseReceived += handler; },
                        (session, handler) => { session.BsPropertySetResponseReceived -= handler; },
                        (response) => { return response.PropertyType == BsPropertyType.CurrentFastMode; },
                        3, 500
                    ).NextAsync();
                }
            }
            catch (Exception ex) {
                // Any failure inside the try ends here, including the fast-mode exchanges; the
                // information is still displayed afterwards from whatever the model holds.
                await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetFormattedString("AlertMessageUnableToQueryDeviceInformation", ex.Message));
            }
            finally {
                await BusyPopupHelper.HideAsync();
            }
            // Not reached when the connection fails, because the return inside the try leaves the
            // lambda once finally has run.
            await ObjectInformationService.DisplayDeviceInformationAsync(deviceItem.DbModel);
        });

        /// <summary>
        /// Forwards to an async void method, so the command doesn't await the deletion.
        /// </summary>
        public Command<ManageDeviceListItemViewModel> DeviceDeleteCommand => new Command<ManageDeviceListItemViewModel>((ManageDeviceListItemViewModel deviceItem) => DeviceDeleteCommandFunc(deviceItem));

        async void DeviceDeleteCommandFunc(ManageDeviceListItemViewModel deviceItem) {
            // The checkbox starts unchecked, and its label is a fixed string rather than a
            // Translator lookup; the returned choice later selects the kickout mode.
            AlertPopupResult choice = await AlertService.DisplayCheckBoxYesNoAsync(
                Translator.GetString("AlertTitleConfirmation"),
                Translator.GetFormattedString("AlertMessageConfirmDeviceDeletion", deviceItem.Name),
                "Erase device configurations",
                false
            );

            // Declining returns before the busy popup is shown, so the list isn't reloaded in this
            // case.
            if (choice == AlertPopupResult.No) {
                return;
            }

            BusyPopupViewModel busyPopup = new BusyPopupViewModel(Translator.GetString("StatusMessageConnecting"));
            await BusyPopupHelper.ShowAsync(busyPopup);

            try {
                busyPopup.Message = Translator.GetString("StatusMessageConnecting");
                MeshSession meshSession = await MeshService.EnsureConnected(ConnectionTimeout);
                if (meshSession == null) {
                    await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageConnectionFailed"));
                    return;
                }

                if (ProfileInformationHelper.IsLowPower(deviceItem.DbModel.ProfileId)) {
                    await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleInformation"), Translator.GetString("AlertMessageWakeUpDevice"));
                }

                // Enable fast query for low power device
                if (ProfileInformationHelper.IsLowPower(deviceItem.DbModel.ProfileId)) {
                    // Unlike in the information command, a failure to enable fast mode stops the
                    // deletion before kickout, which leaves the database untouched.
                    Exception setFastModeException = null;
                    try {
                        await new RequestResponseProcess<BsPropertySetResponseCommand>(
                            meshSession,
                            new BsPropertySetRequestCommand(deviceItem.DbModel.MeshAddress, BsPropertyType.CurrentFastMode, 30 * 1000),
                            (session, handler) => { session.BsPropertySetResponseReceived += handler; },
                            (session, handler) => { session.BsPropertySetResponseReceived -= handler; },
                            (response) => { return response.PropertyType == BsPropertyType.CurrentFastMode; },
                            3, 500
                        ).NextAsync();
                    } catch (Exception ex) {
                        setFastModeException = ex;
                    }

                    if (setFastModeException != null) {
                        await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetFormattedString("AlertMessageDeviceCommunicationError", setFastModeException.Message));
                        return;
                    }
                }

                busyPopup.Message = Translator.GetString("StatusMessageRemovingDeviceFromZoneNetwork");
                // Kickout is addressed to 0xFFFF and matched on DeviceId rather than the mesh
                // address. Checking the box in the confirmation returns AcceptChecked, which
                // selects EraseConfigurations. Any other accepted answer uses KeepConfigurations.
                var kickoutProcess = new RequestResponseProcess<BsKickoutResponseCommand>(
                    meshSession,
                    new BsKickoutRequestCommand(MeshAddress.Broadcast, deviceItem.DbModel.DeviceId, choice == AlertPopupResult.AcceptChecked ? BsKickoutMode.EraseConfigurations : BsKickoutMode.KeepConfigurations),
                    (session, handler) => { session.BsKickoutResponseReceived += handler; },
                    (session, handler) => { session.BsKickoutResponseReceived -= handler; },
                    (response) => { return response.DeviceId == deviceItem.DbModel.DeviceId; },
                    KickoutRetryCount, 500
                );

                // If no matching response arrives within the retries, the method returns and the
                // device's database record is kept.
                try {
                    await kickoutProcess.NextAsync();
                }
                catch {
                    await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageDeviceNotResponding"));
                    return;
                }

                busyPopup.Message = Translator.GetString("StatusMessageDeletingDeviceFromZoneDatabase");
                try {
                    // Reached only after the kickout was answered. Preload runs after the save; if
                    // removing or saving throws, the error is sent to App Center and shown to the
                    // user.
                    DbContext.Remove(deviceItem.DbModel);
                    await DbContext.SaveChangesAsync();
                    DbContext.Preload();
                }
                catch (Exception ex) {
                    Crashes.TrackError(ex);
                    await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetFormattedString("AlertMessageDeviceDeletionFailed", ex.Message));
                    return;
                }
            }
            finally {
                await BusyPopupHelper.HideAsync();
                // Runs on every exit after confirmation, including connection and kickout
                // failures. currentSaveCount isn't updated here, so the next OnAppearing still
                // compares against its own last value.
                ReloadDevices();
            }
        }

        /// <summary>
        /// Same flow as identify, with a Yes/No confirmation first and the Reboot operation; no
        /// reply is awaited.
        /// </summary>
        public Command<ManageDeviceListItemViewModel> RebootCommand => new Command<ManageDeviceListItemViewModel>(async (deviceItem) => {
#pragma warning disable IDE0059 // Unnecessary assignment of a value
            Exception ex = null;
#pragma warning restore IDE0059 // Unnecessary assignment of a value

            bool confirmed = await AlertService.DisplayYesNoAsync(
                Translator.GetString("AlertTitleConfirmation"),
                Translator.GetFormattedString("AlertMessageConfirmDeviceReboot", deviceItem.Name)
            );
            if (!confirmed) {
                return;
            }

            BusyPopupViewModel busyPopup = new BusyPopupViewModel(Translator.GetString("StatusMessageConnecting"));
            await BusyPopupHelper.ShowAsync(busyPopup);
            try {
                busyPopup.Message = Translator.GetString("StatusMessageConnecting");
                MeshSession session = await MeshService.EnsureConnected(ConnectionTimeout);
                if (session == null) {
                    await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageConnectionFailed"));
                    return;
                }

                if (ProfileInformationHelper.IsLowPower(deviceItem.DbModel.ProfileId)) {
                    await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleInformation"), Translator.GetString("AlertMessageWakeUpDevice"));
                }

                try {
                    await session.SendCommandAsync(new BsControlRequestCommand(deviceItem.DbModel.MeshAddress, uint.MaxValue, BsControlOperation.Reboot));
                }
                catch (Exception e) {
                    ex = e;
                }

                if (ex != null) {
                    await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetFormattedString("AlertMessageDeviceCommunicationError", ex.Message));
                }
            }
            finally {
                await BusyPopupHelper.HideAsync();
            }
        });

        /// <summary>
        /// Removes the device from the database only. The device is never contacted, and no busy
        /// popup is shown.
        /// </summary>
        public Command<ManageDeviceListItemViewModel> ForceDeleteCommand => new Command<ManageDeviceListItemViewModel>(async (deviceItem) => {
            bool confirmed = await AlertService.DisplayYesNoAsync(
                Translator.GetString("AlertTitleConfirmation"),
                Translator.GetFormattedString("AlertMessageConfirmDeviceForceDeletion", deviceItem.Name)
            );
            if (!confirmed) {
                return;
            }

            try {
                DbContext.Remove(deviceItem.DbModel);
                await DbContext.SaveChangesAsync();
                DbContext.Preload();
            }
            catch (Exception ex) {
                Crashes.TrackError(ex);
                await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetFormattedString("AlertMessageDeviceDeletionFailed", ex.Message));
            }
            // Reloads whether or not the removal succeeded.
            ReloadDevices();
        });
    }
}
