/*
 * Lists the active zone's devices and runs per-device mesh operations against them: identify,
 * reboot, information query and firmware-version query, plus a refresh that checks every device
 * that is not low power. OnAppearing pins the mesh service to the active zone, rebuilds the device
 * list only when the database save counter has moved, and then refreshes each item's version
 * state. Each command opens a busy popup, connects through the mesh service, warns before talking
 * to a low-power device, then sends requests and reports failures through alerts. The popup is
 * hidden in a finally block on every exit path. Firmware versions read from devices are written
 * back to the zone database through the shared context.
 */
#nullable enable

using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Syrivan.BradeFen;
using Syrivan.BradeFen.Command;
using Syrivan.BradeFen.Process;
using Syrivan.Smart.Common;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.Localization;
using Syrivan.Smart.Services;
using Syrivan.Zdb;
using Syrivan.Zdb.Models;
using Microsoft.AppCenter.Crashes;
using Microsoft.EntityFrameworkCore;
using Xamarin.Forms;

namespace Syrivan.Smart.ViewModels
{
    public class ManageFirmwareListViewModel
        : ViewModelBase
    {
        /// <summary>
        /// Passed to MeshService.EnsureConnected by every command and by the refresh, so they all
        /// share one connection limit.
        /// </summary>
        private const Int32 ConnectionTimeout = 5000;
        /// <summary>
        /// Used only by RefreshFirmwareVersion, in the argument slot where QueryVersionCommand
        /// passes 3.
        /// </summary>
        private const Int32 RefreshRetryCount = 10;

        private VerboseObservableCollection<ManageFirmwareListItemViewModel> devices;
        /// <summary>
        /// These three properties fetch from App on each access instead of caching. A change to the
        /// active zone, mesh service or context is picked up by the next call that uses them.
        /// </summary>
        private ZdbZone ActiveZone => App.GetActiveZone();
        private MeshService MeshService => App.GetMeshService();
        private ZdbContext DbContext => App.GetDbContext();

        public event EventHandler? ItemsSourceChanging;

        public event EventHandler? ItemsSourceChanged;

        public VerboseObservableCollection<ManageFirmwareListItemViewModel> Devices
        {
            get => this.devices;
            set
            {
                // IsEmpty is computed from Devices, so replacing the collection must also announce
                // IsEmpty, or bindings keep the old empty state.
                SetProperty(ref this.devices, value);
                OnPropertyChanged(nameof(IsEmpty));
            }
        }

        /// <summary>
        /// A null Devices yields false here, because null compared with 0 is false. Only an
        /// assigned, empty list reports empty.
        /// </summary>
        public Boolean IsEmpty => Devices?.Count == 0;

        private VerboseObservableCollection<FilterGroupViewModel> filterGroupSource;

        public VerboseObservableCollection<FilterGroupViewModel> FilterGroupSource
        {
            get => filterGroupSource;
            set => SetProperty(ref filterGroupSource, value);
        }

        private ObservableCollection<Object> filterSelectedGroups = new();

        public ObservableCollection<Object> FilterSelectedGroups
        {
            get => filterSelectedGroups;
            set => SetProperty(ref filterSelectedGroups, value);
        }

        public ManageFirmwareListViewModel()
        {
            // Filter groups are built once, from the zone active at construction. ReloadDevices
            // does not rebuild them.
            this.FilterGroupSource = new VerboseObservableCollection<FilterGroupViewModel>(
                from x in this.ActiveZone.Groups
                select new FilterGroupViewModel(x)
            );
        }

        public void ReloadDevices()
        {
            // Changing fires before the collection is swapped and Changed fires after it, so
            // subscribers can act at both points around the replacement.
            this.ItemsSourceChanging?.Invoke(this, new EventArgs());

            // Each zone device gets a fresh item view model. Any state held by the previous items
            // is dropped along with the old collection.
            this.Devices = new VerboseObservableCollection<ManageFirmwareListItemViewModel>(
                from x in this.ActiveZone.Devices
                select new ManageFirmwareListItemViewModel(x)
            );

            this.ItemsSourceChanged?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Starts below any save count the context can have reported, so the first OnAppearing
        /// always loads the device list.
        /// </summary>
        private int currentSaveCount = -1;

        public async Task OnAppearing()
        {
            // The zone is handed to the mesh service before anything else, so later
            // EnsureConnected calls from the commands use this zone.
            await MeshService.SetPersistentZone(ActiveZone);
            // Example: the field holds -1 and SaveCount is 0, so the list reloads and 0 is stored.
            // A later appearance with SaveCount still 0 keeps the existing items. After a save
            // raises it to 1, the list reloads again.
            if(currentSaveCount < DbContext.SaveCount) // Equal is ok
            {
                ReloadDevices();
                currentSaveCount = DbContext.SaveCount;
            }
            // The version cache is cleared on every appearance, even when the list was not
            // rebuilt, so each item re-evaluates its version state below.
            FirmwareService.InvalidateVersionCache();
            // This loop relies on Devices having been set by ReloadDevices, on this call or an
            // earlier one. Items are awaited one after another, not in parallel.
            foreach(var item in Devices)
                await item.ReloadFirmwareVersionState();
        }

        public void OnDisappearing()
        {
            
        }

        #region Commands

        /// <summary>
        /// Each read of this property builds a new Command around a local async void handler.
        /// Exceptions thrown outside the handler's own catch blocks are not caught by it.
        /// </summary>
        public Command<ManageFirmwareListItemViewModel> IdentifyCommand
        {
            get
            {
                async void onExecute(ManageFirmwareListItemViewModel deviceItem)
                {
                    var busyPopup = new BusyPopupViewModel(Translator.GetString("StatusMessageConnecting"));
                    // The popup is shown before the try block. The finally below hides it on every
                    // path, including the early returns.
                    await BusyPopupHelper.ShowAsync(busyPopup, true);

                    try
                    {
                        busyPopup.Message = Translator.GetString("StatusMessageConnecting");
                        // A null session means the connection could not be made within
                        // ConnectionTimeout. The handler alerts and returns, and the finally still
                        // hides the popup.
                        var session = await this.MeshService.EnsureConnected(ConnectionTimeout);
                        if (session is null)
                        {
                            await AlertService.DisplayOkAsync(
                                Translator.GetString("AlertTitleError"),
                                Translator.GetString("AlertMessageConnectionFailed"));
                            return;
                        }

                        // Low-power devices get a wake-up prompt. Because the alert is awaited,
                        // the command is only sent after the user dismisses it.
                        if (ProfileInformationHelper.IsLowPower(deviceItem.DbModel.ProfileId))
                        {
                            await AlertService.DisplayOkAsync(
                                Translator.GetString("AlertTitleInformation"),
                                Translator.GetString("AlertMessageWakeUpDevice"));
                        }

                        try
                        {
                            // Sends the Commission operation to the device's mesh address, with
                            // Broadcast as the second identifier. Only a thrown exception is
                            // reported; the handler does not read any reply.
                            await session.SendCommandAsync(new BsControlRequestCommand(
                                deviceItem.DbModel.MeshAddress, MeshDeviceId.Broadcast, BsControlOperation.Commission));
                        }
                        catch (Exception ex)
                        {
                            await AlertService.DisplayOkAsync(
                                Translator.GetString("AlertTitleError"),
                                Translator.GetFormattedString("AlertMessageDeviceCommunicationError", ex.Message));
                            // This return ends the handler early, but the outer finally still
                            // hides the busy popup.
                            return;
                        }
                    }
                    finally
                    {
                        await BusyPopupHelper.HideAsync(true);
                    }
                }

                return new Command<ManageFirmwareListItemViewModel>(onExecute);
            }
        }

        /// <summary>
        /// Follows the same connect, wake-up prompt and send sequence as IdentifyCommand. The only
        /// difference is that it sends the Reboot operation.
        /// </summary>
        public Command<ManageFirmwareListItemViewModel> RebootCommand
        {
            get
            {
                async void onExecute(ManageFirmwareListItemViewModel deviceItem)
                {
                    var busyPopup = new BusyPopupViewModel(Translator.GetString("StatusMessageConnecting"));
                    await BusyPopupHelper.ShowAsync(busyPopup, true);

                    try
                    {
                        busyPopup.Message = Translator.GetString("StatusMessageConnecting");
                        var session = await this.MeshService.EnsureConnected(ConnectionTimeout);
                        if (session is null)
                        {
                            await AlertService.DisplayOkAsync(
                                Translator.GetString("AlertTitleError"),
                                Translator.GetString("AlertMessageConnectionFailed"));
                            return;
                        }

                        if (ProfileInformationHelper.IsLowPower(deviceItem.DbModel.ProfileId))
                        {
                            await AlertService.DisplayOkAsync(
                                Translator.GetString("AlertTitleInformation"),
                                Translator.GetString("AlertMessageWakeUpDevice"));
                        }

                        try
                        {
                            await session.SendCommandAsync(new BsControlRequestCommand(
                                deviceItem.DbModel.MeshAddress, MeshDeviceId.Broadcast, BsControlOperation.Reboot));
                        }
                        catch (Exception ex)
                        {
                            await AlertService.DisplayOkAsync(
                                Translator.GetString("AlertTitleError"),
                                Translator.GetFormattedString("AlertMessageDeviceCommunicationError", ex.Message));
                            return;
                        }
                    }
                    finally
                    {
                        await BusyPopupHelper.HideAsync(true);
                    }
                }

                return new Command<ManageFirmwareListItemViewModel>(onExecute);
            }
        }

        /// <summary>
        /// Unlike the other commands, one catch covers the whole sequence. It also displays device
        /// information and reloads the item after the popup closes, whether or not the query
        /// succeeded.
        /// </summary>
        public Command<ManageFirmwareListItemViewModel> InformationCommand 
        {
            get
            {
                async void onExecute(ManageFirmwareListItemViewModel deviceItem)
                {
                    var busyPopup = new BusyPopupViewModel(Translator.GetString("StatusMessageConnecting"));
                    await Helpers.BusyPopupHelper.ShowAsync(busyPopup, true);

                    try
                    {
                        busyPopup.Message = Translator.GetString("StatusMessageConnecting");
                        var meshSession = await this.MeshService.EnsureConnected(ConnectionTimeout);
                        if (meshSession is null)
                        {
                            await AlertService.DisplayOkAsync(
                                Translator.GetString("AlertTitleError"),
                                Translator.GetString("AlertMessageConnectionFailed"));
                            return;
                        }

                        if (ProfileInformationHelper.IsLowPower(deviceItem.DbModel.ProfileId))
                        {
                            await AlertService.DisplayOkAsync(
                                Translator.GetString("AlertTitleInformation"),
                                Translator.GetString("AlertMessageWakeUpDevice"));
                        }

                        // For low-power devices, CurrentFastMode is set to 30_000 before the query
                        // and back to 0 after it. The two property-set requests wrap the
                        // information query.
                        if (ProfileInformationHelper.IsLowPower(deviceItem.DbModel.ProfileId))
                        {
                            var process = new RequestResponseProcess<BsPropertySetResponseCommand>(meshSession,
                                new BsPropertySetRequestCommand(deviceItem.DbModel.MeshAddress,
                                    BsPropertyType.CurrentFastMode,
                                    30_000),
                                (session, handler) =>
                                {
                                    session.BsPropertySetResponseReceived += handler;
                                },
                                (session, handler) =>
                                {
                                    session.BsPropertySetResponseReceived -= handler;
                                },
                                (response) =>
                                {
                                    // Only property-set responses for CurrentFastMode complete the
                                    // process. Other property-set responses from the session are
                                    // ignored.
                                    return response.PropertyType == BsPropertyType.CurrentFastMode;
                                },
                                3,
                                500);
                            await process.NextAsync();
                        }

                        busyPopup.Message = Translator.GetString("StatusMessageQueryingDeviceInformation");
                        // Updates the database model of the item in place. Anything thrown here or
                        // in the surrounding steps goes to the catch below as a single "unable to
                        // query" alert.
                        await ObjectInformationService.UpdateDeviceInformationAsync(meshSession, deviceItem.DbModel);

                        if (ProfileInformationHelper.IsLowPower(deviceItem.DbModel.ProfileId))
                        {
                            var process = new RequestResponseProcess<BsPropertySetResponseCommand>(meshSession,
                                new BsPropertySetRequestCommand(deviceItem.DbModel.MeshAddress,
                                    BsPropertyType.CurrentFastMode,
                                    0),
                                (session, handler) =>
                                {
                                    session.BsPropertySetResponseReceived += handler;
                                },
                                (session, handler) =>
                                {
                                    session.BsPropertySetResponseReceived -= handler;
                                },
                                (response) =>
                                {
                                    return response.PropertyType == BsPropertyType.CurrentFastMode;
                                },
                                3,
                                500);
                            await process.NextAsync();
                        }
                    }
                    catch(Exception ex)
                    {
                        await AlertService.DisplayOkAsync(
                            Translator.GetString("AlertTitleError"),
                            Translator.GetFormattedString("AlertMessageUnableToQueryDeviceInformation", ex.Message));
                    }
                    finally
                    {
                        await Helpers.BusyPopupHelper.HideAsync(true);
                    }

                    // Runs after the popup is hidden, so the information view is not covered by
                    // it. It shows whatever the model holds, including stale data if the query
                    // failed.
                    await ObjectInformationService.DisplayDeviceInformationAsync(deviceItem.DbModel);

                    // The displayed version is reloaded from the model and then its state is
                    // re-evaluated. The same pair runs after a successful QueryVersionCommand.
                    deviceItem.ReloadFirmwareVersion();
                    await deviceItem.ReloadFirmwareVersionState();
                }

                return new Command<ManageFirmwareListItemViewModel>(onExecute);
            }
        }

        public Command<ManageFirmwareListItemViewModel> QueryVersionCommand 
        {
            get
            {
                async void onExecute(ManageFirmwareListItemViewModel deviceItem)
                {
                    var busyPopup = new BusyPopupViewModel(Translator.GetString("StatusMessageConnecting"));
                    await BusyPopupHelper.ShowAsync(busyPopup, true);

                    try
                    {
                        busyPopup.Message = Translator.GetString("StatusMessageConnecting");
                        var meshSession = await this.MeshService.EnsureConnected(ConnectionTimeout);
                        if (meshSession is null)
                        {
                            await AlertService.DisplayOkAsync(
                                Translator.GetString("AlertTitleError"),
                                Translator.GetString("AlertMessageConnectionFailed"));
                            return;
                        }

                        if (ProfileInformationHelper.IsLowPower(deviceItem.DbModel.ProfileId))
                        {
                            await AlertService.DisplayOkAsync(
                                Translator.GetString("AlertTitleInformation"),
                                Translator.GetString("AlertMessageWakeUpDevice"));
                        }

                        // The device id is shown as eight uppercase hex digits. For example,
                        // 0x1A2B becomes "00001A2B".
                        busyPopup.Message = Translator.GetFormattedString("StatusMessageQueryingFirmwareVersionFor", deviceItem.DbModel.DeviceId.ToString("X08"));
                        var queryFirmwareVersionProcess = new RequestResponseProcess<BsPropertyQueryResponseCommand>(meshSession,
                            new BsPropertyQueryRequestCommand(deviceItem.DbModel.MeshAddress,
                                deviceItem.DbModel.DeviceId,
                                BsPropertyType.FirmwareVersion),
                            (session, handler) =>
                            {
                                session.BsPropertyQueryResponseReceived += handler;
                            },
                            (session, handler) =>
                            {
                                session.BsPropertyQueryResponseReceived -= handler;
                            },
                            (response) =>
                            {
                                // The filter matches the device id as well as the property type,
                                // so firmware-version replies from other devices on the session do
                                // not complete this query.
                                return response.DeviceId == deviceItem.DbModel.DeviceId
                                    && response.PropertyType == BsPropertyType.FirmwareVersion;
                            },
                            3,
                            500);
                        try
                        {
                            // Any failure of the query, whatever its type, is reported as the
                            // device not responding. The command then ends without touching the
                            // database.
                            await queryFirmwareVersionProcess.NextAsync();
                        }
                        catch
                        {
                            await AlertService.DisplayOkAsync(
                                Translator.GetString("AlertTitleError"),
                                Translator.GetString("AlertMessageDeviceNotResponding"));
                            return;
                        }

                        // ResponseCommand is read only after NextAsync has completed without
                        // throwing.
                        var firmwareVersion = queryFirmwareVersionProcess.ResponseCommand.PropertyValue;

                        busyPopup.Message = Translator.GetString("StatusMessageUpdatingZoneDatabase");
                        try
                        {
                            deviceItem.DbModel.FirmwareVersion = firmwareVersion;
                            this.DbContext.Devices.Update(deviceItem.DbModel);
                            // This command saves right away, while RefreshFirmwareVersion only
                            // marks updates and saves once at the end.
                            await this.DbContext.SaveChangesAsync();
                        }
                        catch(Exception ex)
                        {
                            // Save failures are reported to App Center before the alert. The
                            // return then skips reloading the item, so it keeps showing its
                            // previous version.
                            Crashes.TrackError(ex);

                            await AlertService.DisplayOkAsync(
                                Translator.GetString("AlertTitleError"),
                                Translator.GetFormattedString("AlertMessageZoneDatabaseUpdateFailed", ex.Message));
                            return;
                        }

                        deviceItem.ReloadFirmwareVersion();
                        await deviceItem.ReloadFirmwareVersionState();
                    }
                    finally
                    {
                        await BusyPopupHelper.HideAsync(true);
                    }
                }

                return new Command<ManageFirmwareListItemViewModel>(onExecute);
            }
        }

        /// <summary>
        /// Queries the firmware version of every device that is not low power, one at a time,
        /// through the same session. On failure the user can retry, skip the device or stop. The
        /// popup's cancellation source lets the user abort, and database changes are saved once in
        /// the finally block.
        /// </summary>
        public async Task RefreshFirmwareVersion()
        {
            // The cancellation source is attached to the popup. Its token is passed to each query,
            // so an abort from the popup cancels the wait in progress.
            var busyPopup = new BusyPopupViewModel { Message = Translator.GetString("StatusMessageConnecting"), AbortCancellationTokenSource = new CancellationTokenSource() };
            await BusyPopupHelper.ShowAsync(busyPopup, true);
            try
            {
                try
                {
                    busyPopup.Message = Translator.GetString("StatusMessageConnecting");
                    var meshSession = await this.MeshService.EnsureConnected(ConnectionTimeout);
                    if (meshSession is null)
                    {
                        await AlertService.DisplayOkAsync(
                            Translator.GetString("AlertTitleError"),
                            Translator.GetString("AlertMessageConnectionFailed"));
                        return;
                    }

                    // Low-power devices are left out, since they would need waking. ToList takes a
                    // snapshot, so replacing Devices during the loop does not affect it.
                    var devices = this.Devices.Where(x => ProfileInformationHelper.IsLowPower(x.DbModel.ProfileId) == false).ToList();
                    for (var index = 0; index < devices.Count; index++)
                    {
                        var device = devices[index];

                        // The progress counter is 1-based. For example, the third of five devices
                        // shows 3 and 5.
                        busyPopup.Message = Translator.GetFormattedString(
                            "StatusMessageQueryingFirmwareVersionForWithProgress",
                            device.DbModel.DeviceId.ToString("X08"),
                            index + 1,
                            devices.Count);
                        var queryFirmwareVersionProcess = new RequestResponseProcess<BsPropertyQueryResponseCommand>(meshSession,
                            new BsPropertyQueryRequestCommand(device.DbModel.MeshAddress,
                                device.DbModel.DeviceId,
                                BsPropertyType.FirmwareVersion),
                            (session, handler) =>
                            {
                                session.BsPropertyQueryResponseReceived += handler;
                            },
                            (session, handler) =>
                            {
                                session.BsPropertyQueryResponseReceived -= handler;
                            },
                            (response) =>
                            {
                                return response.DeviceId == device.DbModel.DeviceId
                                    && response.PropertyType == BsPropertyType.FirmwareVersion;
                            },
                            RefreshRetryCount,
                            500);
                        // Set to 1 below when the query fails for any reason other than
                        // cancellation. Cancellation is rethrown instead.
                        var retryCount = 0;
                        try
                        {
                            await queryFirmwareVersionProcess.NextAsync(busyPopup.AbortCancellationTokenSource.Token);
                        }
                        catch (TaskCanceledException)
                        {
                            // Cancellation is passed up to the outer catch, which ends the whole
                            // loop with an "aborted" alert rather than the retry prompt.
                            throw;
                        }
                        catch
                        {
                            retryCount = 1;
                        }

                        if (retryCount == 1)
                        {
                            await AlertService.DisplayOkAsync(
                                Translator.GetString("AlertTitleError"),
                                Translator.GetString("AlertMessageDeviceNotResponding"));

                            if (await AlertService.DisplayYesNoAsync(
                                Translator.GetString("AlertTitleRetry"),
                                Translator.GetString("AlertMessageWouldYouLikeToRetry")))
                            {
                                // Decrementing before continue makes the for loop's increment land
                                // on the same device again. For example, index 2 becomes 1 and
                                // then 2, so the device is retried.
                                index--;
                                continue;
                            }
                            else if (await AlertService.DisplayYesNoAsync(
                                Translator.GetString("AlertTitleRetry"),
                                Translator.GetString("AlertMessageWouldYouLikeToContinue")))
                            {
                                // Continuing without the decrement moves on to the next device.
                                // The failed device keeps its stored version.
                                continue;
                            }
                            else
                            {
                                break;
                            }
                        }

                        // This line is reached only when NextAsync succeeded, because every
                        // failure path above either continues, breaks or throws.
                        var firmwareVersion = queryFirmwareVersionProcess.ResponseCommand.PropertyValue;

                        try
                        {
                            device.DbModel.FirmwareVersion = firmwareVersion;
                            // Only marks the entity as modified. The write happens once in the
                            // finally block, so versions gathered before a break or an abort are
                            // still saved.
                            this.DbContext.Devices.Update(device.DbModel);
                        }
                        catch (Exception ex)
                        {
                            Crashes.TrackError(ex);

                            await AlertService.DisplayOkAsync(
                                Translator.GetString("AlertTitleError"),
                                Translator.GetFormattedString("AlertMessageZoneDatabaseUpdateFailed", ex.Message));
                            // A failure here stops the whole loop, not just this device. The
                            // finally block still saves the updates made to earlier devices.
                            break;
                        }

                        device.ReloadFirmwareVersion();
                        await device.ReloadFirmwareVersionState();
                    }
                }
                catch (TaskCanceledException)
                {
                    await AlertService.DisplayOkAsync(
                                Translator.GetString("AlertTitleAborted"),
                                Translator.GetString("AlertMessageOperationAbortedByUser"));
                }
            }
            finally
            {
                // Runs on every exit, including a connection failure, an abort or an early break.
                // Pending updates are saved before the popup is hidden.
                await DbContext.SaveChangesAsync();
                await BusyPopupHelper.HideAsync(true);
            }
        }

        #endregion
    }
}
