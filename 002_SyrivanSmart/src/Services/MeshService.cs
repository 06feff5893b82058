using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Syrivan.BradeFen;
using Syrivan.BradeFen.Command;
using Syrivan.BradeFen.Process;
using Syrivan.Smart.Helpers;
using Syrivan.Zdb.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Syrivan.Smart.Services
{
    /// <summary>
    /// Scans for mesh advertisements and keeps one logged-in session to a proxy of the persistent
    /// zone or device. A background connector picks the strongest proxy, logs in with the zone's
    /// mesh name and password, and reconnects whenever the link drops, until SetDisconnected.
    /// </summary>
    public class MeshService
    {
        private const int ScanTimeout = 24 * 60 * 60 * 1000;
        private const int PollInterval = 100;
        /// <summary>
        /// Once a proxy is found, adverts are collected this long so the strongest one wins.
        /// </summary>
        private const int CandidateCollectTime = 500;
        /// <summary>
        /// Covers connect and log-in; Plugin.BLE has no timeout of its own.
        /// </summary>
        private const int ConnectTimeout = 10000;
        /// <summary>
        /// A proxy that failed to connect or refused the log-in is skipped this long.
        /// </summary>
        private static readonly TimeSpan FailedDeviceHoldTime = TimeSpan.FromSeconds(15);
        private static readonly TimeSpan ValidationInterval = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Captured on the UI thread in App; Session changes and events are raised through it.
        /// Null when headless, and events are then raised inline.
        /// </summary>
        private readonly SynchronizationContext mainContext = SynchronizationContext.Current;
        private readonly SemaphoreSlim stateLock = new SemaphoreSlim(1, 1);
        private readonly object scanLock = new object();
        private readonly Dictionary<Guid, MeshDeviceInformation> scanDevices = new Dictionary<Guid, MeshDeviceInformation>();
        private readonly Dictionary<Guid, DateTime> failedDevices = new Dictionary<Guid, DateTime>();
        private IAdapter adapter;

        // The target: null cancellation source means no target.
        private CancellationTokenSource connectorCts;
        private Guid targetZoneId;
        private string targetMeshName;
        private string targetMeshPassword;
        private uint? targetDeviceId;

        private bool userScan;
        private bool globalReceiverEnabled;
        private TaskCompletionSource<bool> sessionLost;
        private DateTime lastValidation;

        /// <summary>
        /// Null unless a logged-in session to a proxy exists.
        /// </summary>
        public MeshSession Session { get; private set; }

        /// <summary>
        /// Proxies are pinged to check the link only while this and the user's setting are both
        /// on. Firmware upgrades turn it off.
        /// </summary>
        public bool ProxyConnectionStateValidationEnabled { get; set; } = true;

        /// <summary>
        /// Asks the proxy to forward the status of every node; sent on change and after every new
        /// connection.
        /// </summary>
        public bool GlobalReceiverEnabled
        {
            get => globalReceiverEnabled;
            set
            {
                if (globalReceiverEnabled == value)
                {
                    return;
                }

                globalReceiverEnabled = value;
                var session = Session;
                if (session != null)
                {
                    PingAsync(session, GlobalReceiverOperation, CancellationToken.None);
                }
            }
        }

        /// <summary>
        /// Raised only on a change to connected, after Session is set.
        /// </summary>
        public event EventHandler<ConnectedEventArgs> Connected;
        /// <summary>
        /// Raised after Session is cleared.
        /// </summary>
        public event EventHandler Disconnected;
        public event EventHandler<ConnectingEventArgs> Connecting;

        /// <summary>
        /// Raised when the connector starts looking for a proxy of its target.
        /// </summary>
        public event EventHandler Scanning;

        private BsPingOperation GlobalReceiverOperation =>
            BsPingOperation.Set | (globalReceiverEnabled ? BsPingOperation.GlobalReceiver : BsPingOperation.None);

        private bool IsValidationActive
        {
            get
            {
                try
                {
                    return ProxyConnectionStateValidationEnabled && SettingsStorageService.IsProxyConnectionStateValidationEnabled;
                }
                catch (Exception)
                {
                    // The setting needs Application.Current.
                    return false;
                }
            }
        }

        /// <summary>
        /// Plugin.BLE is touched only on first use, so the constructor cannot fail on it.
        /// </summary>
        private IAdapter Adapter
        {
            get
            {
                lock (scanLock)
                {
                    if (adapter == null)
                    {
                        adapter = CrossBluetoothLE.Current.Adapter;
                        adapter.DeviceAdvertised += Adapter_DeviceAdvertised;
                        adapter.DeviceDiscovered += Adapter_DeviceAdvertised;
                    }
                    return adapter;
                }
            }
        }

        #region Scanning

        /// <summary>
        /// Clears the scan results and returns once scanning has started. The connection is kept.
        /// Throws UnauthorizedAccessException when Bluetooth is off.
        /// </summary>
        public async Task SetScan(bool enabled)
        {
            if (!enabled)
            {
                await AbortScan();
                return;
            }

            if (CrossBluetoothLE.Current.State != BluetoothState.On)
            {
                throw new UnauthorizedAccessException("Bluetooth is not turned on.");
            }

            lock (scanLock)
            {
                scanDevices.Clear();
            }
            userScan = true;
            StartScan();
        }

        /// <summary>
        /// A snapshot, so it stays the same while scanning and connecting go on.
        /// </summary>
        public IReadOnlyList<MeshDeviceInformation> GetScanDevices()
        {
            lock (scanLock)
            {
                return scanDevices.Values.ToList();
            }
        }

        /// <summary>
        /// The strongest RSSI among the adverts named after the zone's mesh, or -1 when there are
        /// none.
        /// </summary>
        public int GetScanZoneMaxRssi(ZdbZone zone)
        {
            return GetScanDevices()
                .Where(d => d.Advertisement.Name == zone?.MeshName)
                .Select(d => d.Device.Rssi)
                .DefaultIfEmpty(-1)
                .Max();
        }

        /// <summary>
        /// Stops scanning only; the target and the connection stay.
        /// </summary>
        public async Task AbortScan()
        {
            userScan = false;
            await StopScan();
        }

        private void StartScan()
        {
            var adapter = Adapter;
            if (adapter.IsScanning)
            {
                return;
            }

            adapter.ScanMode = ScanMode.LowLatency;
            adapter.ScanTimeout = ScanTimeout;
            // Completes only when scanning stops, so it is not awaited. No service filter, since
            // the mesh adverts need not list the proxy service.
            adapter.StartScanningForDevicesAsync(allowDuplicatesKey: true).ContinueWith(
                t => Log("Scanning failed: {0}", t.Exception.InnerException.Message),
                TaskContinuationOptions.OnlyOnFaulted);
        }

        private async Task StopScan()
        {
            try
            {
                if (Adapter.IsScanning)
                {
                    await Adapter.StopScanningForDevicesAsync();
                }
            }
            catch (Exception ex)
            {
                Log("Stopping the scan failed: {0}", ex.Message);
            }
        }

        private void Adapter_DeviceAdvertised(object sender, DeviceEventArgs e)
        {
            try
            {
                // Parsed on every advert, since a device advertises a new version after an upgrade.
                var advertisement = MeshHelper.ParseRspAdvertisement(e.Device.AdvertisementRecords);
                if (advertisement != null)
                {
                    lock (scanLock)
                    {
                        scanDevices[e.Device.Id] = new MeshDeviceInformation(e.Device, advertisement);
                    }
                }
            }
            catch (Exception ex)
            {
                Log("Advert of {0} ignored: {1}", e.Device.Id, ex.Message);
            }
        }

        #endregion // Scanning

        #region Target

        /// <summary>
        /// Connects to any proxy of the zone in the background; does not wait for the connection.
        /// A session to the same zone is kept. A null zone disconnects.
        /// </summary>
        public Task SetPersistentZone(ZdbZone zone)
        {
            if (zone == null)
            {
                return SetDisconnected();
            }
            return SetTarget(zone, null);
        }

        /// <summary>
        /// Connects to the device only. A session to another proxy is closed before this returns,
        /// so the next EnsureConnected cannot return it.
        /// </summary>
        public Task SetPersistentDevice(ZdbZone zone, uint deviceId)
        {
            return SetTarget(zone, deviceId);
        }

        /// <summary>
        /// Drops the target, the scan and the session. Never throws.
        /// </summary>
        public async Task SetDisconnected()
        {
            await stateLock.WaitAsync();
            try
            {
                connectorCts?.Cancel();
                connectorCts = null;
                userScan = false;
                await StopScan();
                await CloseSession(Session);
            }
            catch (Exception ex)
            {
                Log("Disconnecting failed: {0}", ex.Message);
            }
            finally
            {
                stateLock.Release();
            }
        }

        private async Task SetTarget(ZdbZone zone, uint? deviceId)
        {
            await stateLock.WaitAsync();
            try
            {
                userScan = false;
                var session = Session;
                var isSameZone = connectorCts != null && targetZoneId == zone.ZoneId
                    && targetMeshName == zone.MeshName && targetMeshPassword == zone.MeshPassword;

                if (!isSameZone || targetDeviceId != deviceId)
                {
                    connectorCts?.Cancel();
                    // A zone session that already runs through the wanted device is kept.
                    if (!isSameZone || deviceId == null || targetDeviceId != null || session?.ProxyDeviceId != deviceId)
                    {
                        await CloseSession(session);
                    }

                    targetZoneId = zone.ZoneId;
                    targetMeshName = zone.MeshName;
                    targetMeshPassword = zone.MeshPassword;
                    targetDeviceId = deviceId;
                    connectorCts = new CancellationTokenSource();
                    var token = connectorCts.Token;
                    Task.Run(() => RunConnector(zone.MeshName, zone.MeshPassword, deviceId, token));
                }

                // A user scan that is over is not continued while connected.
                if (Session != null)
                {
                    await StopScan();
                }
            }
            catch (Exception ex)
            {
                Log("Setting the target failed: {0}", ex.Message);
            }
            finally
            {
                stateLock.Release();
            }
        }

        #endregion // Target

        #region Connection

        /// <summary>
        /// Returns the session, waiting up to timeout ms for the connector, or null when none comes
        /// or anything fails. Throws TaskCanceledException only when cancelled.
        /// </summary>
        public async Task<MeshSession> EnsureConnected(int timeout, CancellationToken cancellationToken = default)
        {
            try
            {
                var session = Session;
                if (session != null && IsValidationActive && DateTime.Now - lastValidation > ValidationInterval
                    && !await PingAsync(session, BsPingOperation.None, cancellationToken))
                {
                    // The connector wakes up and connects again.
                    sessionLost.TrySetResult(true);
                    await CloseSession(session);
                }

                if (connectorCts == null)
                {
                    var zone = App.GetActiveZone();
                    if (zone == null)
                    {
                        return null;
                    }
                    await SetPersistentZone(zone);
                }

                var stopwatch = Stopwatch.StartNew();
                while ((session = Session) == null && stopwatch.ElapsedMilliseconds < timeout)
                {
                    await Task.Delay(PollInterval, cancellationToken);
                }
                return session;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                throw new TaskCanceledException();
            }
            catch (Exception ex)
            {
                Log("Ensuring the connection failed: {0}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Runs while its target stays: connects, then waits for the link to drop and connects
        /// again.
        /// </summary>
        private async Task RunConnector(string meshName, string meshPassword, uint? deviceId, CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    var session = Session;
                    if (session == null)
                    {
                        await ConnectAsync(meshName, meshPassword, deviceId, cancellationToken);
                    }
                    else
                    {
                        await Task.WhenAny(sessionLost.Task, Task.Delay(Timeout.Infinite, cancellationToken));
                        if (sessionLost.Task.IsCompleted && !cancellationToken.IsCancellationRequested)
                        {
                            Log("Connection to {0:X08} lost", session.ProxyDeviceId);
                            await CloseSession(session);
                        }
                    }
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                }
                catch (Exception ex)
                {
                    Log("Connector failed: {0}", ex.Message);
                    await Task.Delay(PollInterval);
                }
            }
        }

        private List<MeshDeviceInformation> GetCandidates(string meshName, uint? deviceId)
        {
            lock (scanLock)
            {
                return scanDevices.Values.Where(d => d.Advertisement.Name == meshName
                    && (deviceId == null || d.Advertisement.DeviceId == deviceId)
                    && !(failedDevices.TryGetValue(d.Device.Id, out var failed) && DateTime.Now - failed < FailedDeviceHoldTime))
                    .ToList();
            }
        }

        /// <summary>
        /// One attempt: waits for a proxy of the target, connects to the strongest, logs in and
        /// publishes the session. A proxy that fails is skipped for a while.
        /// </summary>
        private async Task ConnectAsync(string meshName, string meshPassword, uint? deviceId, CancellationToken cancellationToken)
        {
            await OnMainThread(() => Scanning?.Invoke(this, System.EventArgs.Empty));
            while (GetCandidates(meshName, deviceId).Count == 0)
            {
                StartScan();
                await Task.Delay(PollInterval, cancellationToken);
            }
            await Task.Delay(CandidateCollectTime, cancellationToken);

            var candidate = GetCandidates(meshName, deviceId).OrderByDescending(d => d.Device.Rssi).FirstOrDefault();
            if (candidate == null)
            {
                return;
            }

            await OnMainThread(() => Connecting?.Invoke(this, new ConnectingEventArgs(candidate.Device)));
            if (!userScan)
            {
                await StopScan();
            }

            Log("Connecting to {0:X08}", candidate.Advertisement.DeviceId);
            BleMeshConnection connection = null;
            try
            {
                MeshSession session;
                var lost = new TaskCompletionSource<bool>();
                using (var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    timeoutCts.CancelAfter(ConnectTimeout);
                    connection = await BleMeshConnection.ConnectAsync(Adapter, candidate, timeoutCts.Token);
                    connection.Disconnected += (sender, e) => lost.TrySetResult(true);

                    // A new session per connection, since each log-in attaches its notify handler.
                    session = new MeshSession(connection);
                    session.ReceiveExceptionRaised += (sender, e) => Log("Receive failed: {0}", e.GetException().Message);
                    if (!await session.LoginAsync(meshName, meshPassword, timeoutCts.Token))
                    {
                        throw new UnauthorizedAccessException("Log-in refused.");
                    }
                    if (IsValidationActive && !await PingAsync(session, BsPingOperation.None, timeoutCts.Token))
                    {
                        throw new TimeoutException("The proxy did not answer the ping.");
                    }
                }

                await stateLock.WaitAsync(cancellationToken);
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    sessionLost = lost;
                    await OnMainThread(() =>
                    {
                        Session = session;
                        Connected?.Invoke(this, new ConnectedEventArgs(session));
                    });
                }
                finally
                {
                    stateLock.Release();
                }

                Log("Connected to {0:X08}", session.ProxyDeviceId);
                if (globalReceiverEnabled)
                {
                    PingAsync(session, GlobalReceiverOperation, CancellationToken.None);
                }
            }
            catch (Exception ex)
            {
                connection?.Dispose();
                if (!cancellationToken.IsCancellationRequested)
                {
                    Log("Connecting to {0:X08} failed: {1}", candidate.Advertisement.DeviceId, ex.Message);
                    lock (scanLock)
                    {
                        failedDevices[candidate.Device.Id] = DateTime.Now;
                    }
                }
            }
        }

        /// <summary>
        /// Clears Session and raises Disconnected if the session is still the current one, then
        /// drops its link.
        /// </summary>
        private async Task CloseSession(MeshSession session)
        {
            if (session == null)
            {
                return;
            }

            await OnMainThread(() =>
            {
                if (Session == session)
                {
                    Session = null;
                    Disconnected?.Invoke(this, EventArgs.Empty);
                }
            });
            session.Connection.Dispose();
        }

        /// <summary>
        /// Pings the proxy and waits for its echo; false when none comes. Throws only when
        /// cancelled.
        /// </summary>
        private async Task<bool> PingAsync(MeshSession session, BsPingOperation operation, CancellationToken cancellationToken)
        {
            var seed = BitConverter.ToUInt32(MeshCrypto.GenerateSeed(), 0);
            var pingProcess = new RequestResponseProcess<BsPingResponseCommand>(
                session,
                new BsPingRequestCommand(MeshAddress.Local, session.ProxyDeviceId, seed, operation),
                (s, handler) => s.BsPingResponseReceived += handler,
                (s, handler) => s.BsPingResponseReceived -= handler,
                (response) => response.DeviceId == session.ProxyDeviceId && response.Seed == seed
            );

            try
            {
                await pingProcess.NextAsync(cancellationToken);
                lastValidation = DateTime.Now;
                return true;
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                Log("Ping to {0:X08} failed: {1}", session.ProxyDeviceId, ex.Message);
                return false;
            }
        }

        #endregion // Connection

        /// <summary>
        /// Runs the action on the UI thread and completes after it; a handler that throws is
        /// logged.
        /// </summary>
        private Task OnMainThread(Action action)
        {
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            void run(object state)
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Log("Event handler failed: {0}", ex.Message);
                }
                done.SetResult(true);
            }

            if (mainContext == null)
            {
                run(null);
            }
            else
            {
                mainContext.Post(run, null);
            }
            return done.Task;
        }

        private static void Log(string format, params object[] arguments)
        {
            try
            {
                LogService.Write(LogType.MeshService, format, arguments);
            }
            catch (Exception)
            {
                // The logging setting needs Application.Current.
            }
        }
    }
}
