/*
 * Runs a batch firmware upgrade over a mesh zone as a command bound to a view. Each round scans
 * for nearby devices of the active zone, asks the firmware service for the server version, and
 * picks one device whose advertised version differs. It then connects to that device, downloads a
 * plain or nonce-encrypted image, streams it over the air, waits for the reboot and stores the new
 * version in the zone database. Rounds repeat until the fourth round that finds nothing to
 * upgrade, or until an abort or exception ends the loop. Status text, progress and the per-run
 * cancellation source live on the view model. Proxy connection validation on the shared mesh
 * service is switched off for the batch, and the finally block restores it and drops the
 * connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Syrivan.BradeFen;
using Syrivan.BradeFen.Process;
using Syrivan.Smart.Common;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.Services;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Microsoft.EntityFrameworkCore;
using Command = Syrivan.BradeFen.Command;

namespace Syrivan.Smart.ViewModels
{
    /// <summary>
    /// Defines the logic to be executed when the associated BeginCommand object is invoked
    /// </summary>
    public class BatchFirmwareUpgradeBeginCommand : ICommand
    {
        ////////////////////////////////////////////////////////////////////////
        /// Variables
        ////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Event that is invoked when CanExecute has changed
        /// </summary>
        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// Number of retries</summary>
        private const int RetryCount = 3;
        /// <summary>
        /// Interval to scan</summary>
        private const int ScanInterval = 10000;
        /// <summary>
        /// Connection timeout</summary>
        private const int ConnectionTimeout = 10000;
        /// <summary>
        /// Connect grace period</summary>
        private const int ConnectGracePeriod = 10000;
        /// <summary>
        /// Interval to reboot</summary>
        private const int RebootInterval = 10000;
        /// <summary>
        /// Response timeout</summary>
        private const int ResponseTimeout = 500;
        /// <summary>
        /// Minimum Rssi</summary>
        private const int MinimumRssi = -80;
        /// <summary>
        /// Completion count</summary>
        private const int CompletionCount = 3;

        /// <summary>
        /// ViewModel object</summary>
        private ManageFirmwareBatchUpgradeViewModel ViewModel { get; set; }

        /// <summary>
        /// Flag that indicates whether the command is enabled or not</summary>
        private bool isEnabled = true;
        /// <summary>
        /// Setting this raises CanExecuteChanged on every assignment, even when the value does not
        /// change, so bound controls query CanExecute again. Execute clears it at the start and
        /// sets it again in its finally block.
        /// </summary>
        private bool IsEnabled
        {
            get => isEnabled;
            set
            {
                isEnabled = value;

                CanExecuteChanged?.Invoke(this, new EventArgs());
            }
        }

        /// <summary>
        /// Single tap enforcer</summary>
        private SingleTapEnforcer upgradeSingleTap = new SingleTapEnforcer();

        ////////////////////////////////////////////////////////////////////////
        /// Properties
        ////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Active ZdbZone</summary>
        private Zdb.Models.ZdbZone ActiveZone => App.GetActiveZone();
        /// <summary>
        /// Mesh service</summary>
        private MeshService MeshService => App.GetMeshService();
        /// <summary>
        /// Database context</summary>
        private Zdb.ZdbContext DbContext => App.GetDbContext();

        ////////////////////////////////////////////////////////////////////////
        /// Constructor
        ////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Initializes a new instance of the BatchFirmwareUpgradeBeginCommand class</summary>
        /// <param name="viewModel">ViewModel object</param>
        public BatchFirmwareUpgradeBeginCommand(ManageFirmwareBatchUpgradeViewModel viewModel)
        {
            // The view model receives all status text, the progress percentage and the per-run
            // cancellation source. It is not replaced after construction.
            ViewModel = viewModel;
        }

        ////////////////////////////////////////////////////////////////////////
        /// Methods
        ////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Method that indicates whether the command can be executed or not</summary>
        /// <param name="parameter">Parameter</param>
        /// <returns>true if command can be executed, otherwise false</returns>
        public bool CanExecute(object parameter)
        {
            // The parameter is ignored; availability depends only on whether a batch is currently
            // running.
            return isEnabled;
        }

        /// <summary>
        /// Method that defines the logic to be executed when the associated BeginCommand object is invoked</summary>
        /// <param name="parameter">Parameter</param>
        public async void Execute(object parameter)
        {
            // A second tap while a batch is running returns here at once, before any state is
            // touched, so only one batch loop drives the mesh service at a time.
            if (!upgradeSingleTap.TryEnter())
            {
                return;
            }

            IsEnabled = false;

            try
            {
                try
                {
                    ViewModel.Message = String.Empty;
                    ViewModel.AppendMessageLine("Batch firmware upgrade initiated");
                    // A new cancellation source is created for each run, and its token is passed
                    // to the cancellable waits below. Cancelling it ends the batch through the
                    // TaskCanceledException handler at the bottom.
                    ViewModel.AbortCts = new System.Threading.CancellationTokenSource();

                    // Proxy connection state validation stays off while the batch connects and
                    // disconnects devices itself; the outer finally block turns it back on.
                    MeshService.ProxyConnectionStateValidationEnabled = false;

                    // completionCount counts rounds that found no devices or no device needing an
                    // upgrade, and it is never reset, so idle rounds add up over the whole batch.
                    // failedDevices may hold the same id several times, with one entry per failed
                    // connection, download or transfer.
                    int completionCount = 0;
                    var failedDevices = new List<string>();
                    while (true)
                    {
                        ViewModel.AppendMessageLine();
                        ViewModel.AppendMessageLine("Device scan initiated");

                        // Scanning runs for ScanInterval milliseconds (10 s), and that wait
                        // observes the abort token. The collected results are read afterwards, and
                        // the connection is dropped before a target is chosen.
                        await MeshService.SetScan(true);
                        await Task.Delay(ScanInterval, ViewModel.AbortCts.Token);

                        var devices = MeshService.GetScanDevices();

                        await MeshService.SetDisconnected();

                        // Keeps only advertisements whose name equals the active zone's mesh name
                        // and whose signal is at least MinimumRssi (-80 dBm), strongest first. The
                        // query is lazy, so Count() and each foreach below evaluate it again.
                        var filteredDevices =
                            devices
                            .Where(x => x.Advertisement.Name == ActiveZone.MeshName)
                            .Where(x => x.Device.Rssi >= MinimumRssi)
                            .OrderByDescending(x => x.Device.Rssi);

                        if (filteredDevices.Count() == 0)
                        {
                            ViewModel.AppendMessageLine("No devices belonging to the zone '" + ActiveZone.Name + "' found");

                            // This is a post-increment, so the comparison uses the value before
                            // adding one. Idle rounds seeing 0, 1 and 2 continue, and the fourth
                            // idle round (3 equals CompletionCount) ends the loop.
                            if (completionCount++ == CompletionCount)
                            {
                                break;
                            }

                            continue;
                        }

                        ViewModel.AppendMessageLine("++Device List");
                        foreach (var device in filteredDevices)
                        {
                            // X08 writes the device id as eight upper-case hex digits with zero
                            // padding, so 0x1A2B becomes 00001A2B. The same string is the key used
                            // in failedDevices.
                            ViewModel.AppendMessageLine($"{device.Advertisement.DeviceId.ToString("X08")} ({device.Device.Rssi} dBm): " + MeshHelper.GetVersionString(device.Advertisement.Version));
                        }
                        ViewModel.AppendMessageLine("--Device List");
                        ViewModel.AppendMessageLine();

                        MeshDeviceInformation targetDevice = null;
                        uint targetVersion = 0;
                        string targetDeviceIdString = null;
                        Zdb.Models.ZdbDevice targetZdbDevice = null;

                        foreach (var device in filteredDevices)
                        {
                            var deviceIdString = device.Advertisement.DeviceId.ToString("X08");
                            // A device is skipped once RetryCount (3) failures are recorded for
                            // it, in any mix, such as two failed connections and one failed
                            // transfer.
                            if (failedDevices.Count(x => x == deviceIdString) >= RetryCount)
                            {
                                continue;
                            }
                            ViewModel.AppendMessage("Querying server version for " + deviceIdString + " ... ");

                            uint version;
                            try
                            {
                                version = await FirmwareService.QueryVersionCachedAsync(
                                    device.Advertisement.ManufacturerId,
                                    device.Advertisement.ProductId,
                                    device.Advertisement.ProfileId);
                            }
                            catch
                            {
                                // A failed version query only skips this device for this round; it
                                // is not recorded in failedDevices.
                                ViewModel.Message += "Failed";
                                ViewModel.AppendMessageLine();
                                continue;
                            }

                            ViewModel.Message += MeshHelper.GetVersionString(version);
                            ViewModel.AppendMessageLine();

                            // Any difference from the server version, higher or lower, makes the
                            // device a candidate. It is only chosen if the active zone's database
                            // also lists its id, because the mesh address and the record to update
                            // come from that entry. The first match in signal order wins and the
                            // search stops.
                            if (device.Advertisement.Version != version)
                            {
                                var zdbDevice =
                                    ActiveZone.Devices.Where(x => x.DeviceId == device.Advertisement.DeviceId);

                                if (zdbDevice.Count() != 0)
                                {
                                    targetDevice = device;
                                    targetVersion = version;
                                    targetDeviceIdString = device.Advertisement.DeviceId.ToString("X08");
                                    targetZdbDevice = zdbDevice.First();

                                    ViewModel.AppendMessageLine("Target device set to " + deviceIdString + ": " + MeshHelper.GetVersionString(device.Advertisement.Version) + " -> " + MeshHelper.GetVersionString(version));
                                    break;
                                }
                            }
                        }

                        if (targetDevice == null)
                        {
                            ViewModel.AppendMessageLine("No device requiring firmware upgrade was found");

                            // Shares the idle counter with the no-devices case above, so both
                            // kinds of empty round count toward the same limit.
                            if (completionCount++ == CompletionCount)
                            {
                                break;
                            }

                            continue;
                        }

                        ViewModel.AppendMessageLine();
                        ViewModel.AppendMessage("Connecting to " + targetDeviceIdString + " ... ");

                        // Sets the chosen device id as the persistent device for the active zone
                        // before EnsureConnected waits up to ConnectionTimeout milliseconds. A
                        // null session means no connection was made.
                        await MeshService.SetPersistentDevice(ActiveZone, targetDevice.Advertisement.DeviceId);

                        var meshSession = await MeshService.EnsureConnected(ConnectionTimeout, ViewModel.AbortCts.Token);
                        if (meshSession == null)
                        {
                            ViewModel.Message += "Failed";
                            ViewModel.AppendMessageLine();
                            failedDevices.Add(targetDeviceIdString);
                            // Connection failures do not count toward the completion limit, so the
                            // batch rescans and may pick the same device again, until it has failed
                            // RetryCount times.
                            continue;
                        }

                        ViewModel.Message += "Success";
                        ViewModel.AppendMessageLine();

                        // Waits ConnectGracePeriod (10 s) after connecting. This wait takes no
                        // token, so an abort is only noticed after it ends.
                        await Task.Delay(ConnectGracePeriod);

                        // Configure FastOta mode
                        meshSession.Connection.OtaFastMode = SettingsStorageService.IsFastOtaFirmwareUpgradeEnabled;

                        // nonce stays null when the query below fails, and a null nonce selects
                        // the unencrypted download path.
                        uint? nonce = null;
                        ViewModel.AppendMessage("Querying nonce ... ");

                        // The process sends a property query for the device's OTA nonce. It
                        // attaches its handler to the session's property response event through
                        // the first lambda and detaches it through the second. It accepts only
                        // responses whose device id and property type match, and takes RetryCount
                        // and ResponseTimeout (500 ms) as its retry and timeout settings.
                        var queryFirmwareOtaNonce = new RequestResponseProcess<Command.BsPropertyQueryResponseCommand>(
                            meshSession,
                            new Command.BsPropertyQueryRequestCommand(
                                targetZdbDevice.MeshAddress,
                                targetZdbDevice.DeviceId,
                                Command.BsPropertyType.FirmwareOtaNonce),
                            (MeshSession session, ResponseReceivedEventHandler<Command.BsPropertyQueryResponseCommand> handler) =>
                            {
                                session.BsPropertyQueryResponseReceived += handler;
                            },
                            (MeshSession session, ResponseReceivedEventHandler<Command.BsPropertyQueryResponseCommand> handler) =>
                            {
                                session.BsPropertyQueryResponseReceived -= handler;
                            },
                            (Command.BsPropertyQueryResponseCommand response) =>
                            {
                                return response.DeviceId == targetZdbDevice.DeviceId && response.PropertyType == Command.BsPropertyType.FirmwareOtaNonce;
                            },
                            RetryCount,
                            ResponseTimeout);

                        try
                        {
                            await queryFirmwareOtaNonce.NextAsync();
                            nonce = queryFirmwareOtaNonce.ResponseCommand.PropertyValue;

                            ViewModel.Message += "Success";
                            ViewModel.AppendMessageLine();
                        }
                        catch
                        {
                            // The bare catch swallows any failure of the nonce query, cancellation
                            // included, so the upgrade goes on with the unencrypted image.
                            ViewModel.Message += "Failed";
                            ViewModel.AppendMessageLine();
                        }

                        ViewModel.AppendMessage("Downloading firmware image ... ");

                        byte[] firmwareImage;
                        try
                        {
                            if (nonce == null)
                            {
                                firmwareImage = await FirmwareService.DownloadImageAsync(
                                    targetDevice.Advertisement.ManufacturerId,
                                    targetDevice.Advertisement.ProductId,
                                    targetDevice.Advertisement.ProfileId,
                                    targetVersion,
                                    ViewModel.AbortCts.Token);
                            }
                            else
                            {
                                // Besides the product triple and target version, the encrypted
                                // request carries the device id and the nonce the device reported.
                                firmwareImage = await FirmwareService.DownloadEncryptedImageAsync(
                                    targetDevice.Advertisement.ManufacturerId,
                                    targetDevice.Advertisement.ProductId,
                                    targetDevice.Advertisement.ProfileId,
                                    targetVersion,
                                    targetDevice.Advertisement.DeviceId,
                                    nonce.Value,
                                    ViewModel.AbortCts.Token);
                            }
                        }
                        catch (TaskCanceledException e)
                        {
                            // Cancellation is passed on to the outer handler, which ends the whole
                            // batch. Any other download error counts as a failure for this device
                            // and starts a new round.
                            throw e;
                        }
                        catch (Exception ex)
                        {
                            ViewModel.AppendMessageLine();
                            ViewModel.AppendMessageLine("Firmware image download failed: " + ex.Message);
                            failedDevices.Add(targetDeviceIdString);
                            continue;
                        }

                        ViewModel.Message += "Success";
                        ViewModel.AppendMessageLine();

                        ViewModel.AppendMessageLine("Transfer initiated for " + targetDeviceIdString);

                        var otaProcess = new OtaUpgradeProcess(meshSession, firmwareImage);
                        try
                        {
                            while (await otaProcess.NextAsync(ViewModel.AbortCts.Token))
                            {
                                // Progress is the percentage of blocks sent: BlockIndex 49 of
                                // BlockCount 200 gives (49 + 1) / 200 * 100 = 25.
                                ViewModel.Progress = ((double)otaProcess.BlockIndex + 1) / otaProcess.BlockCount * 100.0;
                            }
                        }
                        catch (TaskCanceledException e)
                        {
                            // As with the download, cancellation ends the batch, while any other
                            // transfer error records a failure and rescans.
                            throw e;
                        }
                        catch (Exception ex)
                        {
                            ViewModel.AppendMessageLine("Transfer failed: " + ex.Message);
                            failedDevices.Add(targetDeviceIdString);
                            continue;
                        }

                        ViewModel.AppendMessageLine("Transfer " + targetDeviceIdString + " completed");
                        ViewModel.AppendMessage("Waiting for reboot ... ");

                        // Gives the device RebootInterval (10 s) to restart on the new image; this
                        // wait observes the abort token. The session is dropped afterwards.
                        await Task.Delay(RebootInterval, ViewModel.AbortCts.Token);

                        await MeshService.SetDisconnected();

                        ViewModel.Message += "Done";
                        ViewModel.AppendMessageLine();

                        // Low-power profiles are not reconnected. For them the server version is
                        // stored as the new firmware version without asking the device.
                        var firmwareVersion = targetVersion;
                        if (!ProfileInformationHelper.IsLowPower(targetZdbDevice.ProfileId))
                        {
                            ViewModel.AppendMessage("Re-connecting to " + targetDeviceIdString + " ... ");

                            await MeshService.SetPersistentDevice(ActiveZone, targetDevice.Advertisement.DeviceId);

                            meshSession = await MeshService.EnsureConnected(ConnectionTimeout, ViewModel.AbortCts.Token);
                            // A failed reconnection skips validation and the database update, and
                            // it is not added to failedDevices. The device can therefore be chosen
                            // again in a later round if it still advertises a different version.
                            if (meshSession == null)
                            {
                                ViewModel.Message += "Failed";
                                ViewModel.AppendMessageLine();
                                continue;
                            }

                            ViewModel.Message += "Success";
                            ViewModel.AppendMessageLine();

                            ViewModel.AppendMessage("Validating new version for " + targetDeviceIdString + " ... ");

                            // The handler reads the responseTcs variable rather than a fixed
                            // instance, so each retry's fresh TaskCompletionSource is the one that
                            // gets completed. TrySetResult ignores any further matching replies to
                            // the same attempt.
                            TaskCompletionSource<uint> responseTcs = new TaskCompletionSource<uint>();
                            ResponseReceivedEventHandler<Command.BsPropertyQueryResponseCommand> responseHandler = (object sender, ResponseReceivedEventArgs<Command.BsPropertyQueryResponseCommand> e) =>
                            {
                                if (e.Command.DeviceId == targetZdbDevice.DeviceId && e.Command.PropertyType == Command.BsPropertyType.FirmwareVersion)
                                {
                                    responseTcs.TrySetResult(e.Command.PropertyValue);
                                }
                            };
                            // Subscribed before the first request is sent, so a quick reply is not
                            // missed, and removed in the finally block on every path.
                            meshSession.BsPropertyQueryResponseReceived += responseHandler;

                            try
                            {
                                for (int retryCount = 0; retryCount < RetryCount; retryCount++)
                                {
                                    responseTcs = new TaskCompletionSource<uint>();
                                    try
                                    {
                                        await meshSession.SendCommandAsync(
                                            new Command.BsPropertyQueryRequestCommand(
                                                targetZdbDevice.MeshAddress,
                                                targetZdbDevice.DeviceId,
                                                Command.BsPropertyType.FirmwareVersion));

                                        // WhenAny does not throw when the delay is cancelled, so
                                        // an abort during this wait looks like a timeout here. The
                                        // cancellation then surfaces at a later awaited wait that
                                        // observes the token.
                                        await Task.WhenAny(
                                            responseTcs.Task,
                                            Task.Delay(ResponseTimeout, ViewModel.AbortCts.Token));

                                        if (!responseTcs.Task.IsCompleted)
                                        {
                                            // A missing reply becomes a TimeoutException so the
                                            // retry catch below handles it. With RetryCount 3,
                                            // attempts 0 and 1 fail silently and only attempt 2
                                            // writes Failed.
                                            throw new TimeoutException();
                                        }

                                        break;
                                    }
                                    catch (TaskCanceledException e)
                                    {
                                        throw e;
                                    }
                                    catch
                                    {
                                        if (retryCount == RetryCount - 1)
                                        {
                                            ViewModel.Message += "Failed";
                                            ViewModel.AppendMessageLine();
                                            break;
                                        }
                                    }
                                }
                            }
                            finally
                            {
                                meshSession.BsPropertyQueryResponseReceived -= responseHandler;
                            }

                            // After three failed attempts the status reads Failed and then
                            // Invalid. The device gets no database update and, since it is not in
                            // failedDevices, may be picked again.
                            if (!responseTcs.Task.IsCompleted)
                            {
                                ViewModel.Message += "Invalid";
                                ViewModel.AppendMessageLine();
                                continue;
                            }

                            // The task is already complete here, so this await returns the version
                            // the device reported, which replaces the server version stored below.
                            firmwareVersion = await responseTcs.Task;

                            ViewModel.Message += "Success";
                            ViewModel.AppendMessageLine();
                        }

                        try
                        {
                            // The zone's device record gets the new version. A save error is only
                            // reported to crash tracking, so the batch goes on; DbContext is
                            // fetched from App on each access.
                            targetZdbDevice.FirmwareVersion = firmwareVersion;
                            DbContext.Devices.Update(targetZdbDevice);
                            await DbContext.SaveChangesAsync();
                        }
                        catch (Exception ex)
                        {
                            Crashes.TrackError(ex);
                        }

                        Analytics.TrackEvent("Firmware Upgraded for " + targetZdbDevice.DeviceId.ToString("X08"));

                        targetDevice = null;
                        targetDeviceIdString = null;
                        nonce = null;
                    }

                    // Reached only when the idle-round limit breaks the loop; an abort or
                    // exception skips this line.
                    ViewModel.AppendMessageLine("Batch firmware upgrade completed");
                }
                catch (TaskCanceledException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
                catch (Exception ex)
                {
                    // Cancellation and UnauthorizedAccessException end the batch without a
                    // message. Any other exception is sent to crash tracking and shown in the log.
                    Crashes.TrackError(ex);

                    ViewModel.AppendMessageLine("Unhandled exception: " + ex.Message);
                }
            }
            finally
            {
                // Cleanup runs on every exit from the inner block. The command is re-enabled, the
                // cancellation source is cleared from the view model, the mesh connection is
                // dropped and proxy state validation is restored.
                IsEnabled = true;
                ViewModel.AbortCts = null;

                await MeshService.SetDisconnected();

                MeshService.ProxyConnectionStateValidationEnabled = true;
            }

            // The tap guard is released only after cleanup, so a new batch cannot start while the
            // previous one is still disconnecting.
            upgradeSingleTap.Leave();
        }
    }
}
