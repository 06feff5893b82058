/*
 * Wraps one connected Bluetooth LE device as a MeshConnection. ConnectAsync connects, finds the
 * proxy service and its four characteristics, and only then builds the object, so every instance
 * holds all four. Writes and reads go straight to the pair, command, notify or OTA characteristic,
 * and notifications come back through NotifyUpdated. The isClosed flag is shared by the adapter's
 * events and by Dispose, so whichever runs first claims it.
 */
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Syrivan.BradeFen;
using Syrivan.Smart.Helpers;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Syrivan.Smart.Services
{
    /// <summary>
    /// Mesh connection over the GATT service of a Bluetooth LE proxy. A write the device refuses
    /// throws IOException, and Disconnected is raised once when the adapter loses the device.
    /// </summary>
    public class BleMeshConnection : MeshConnection
    {
        private readonly IAdapter adapter;
        private readonly IDevice device;
        private readonly ICharacteristic pairCharacteristic;
        private readonly ICharacteristic commandCharacteristic;
        private readonly ICharacteristic notifyCharacteristic;
        private readonly ICharacteristic otaCharacteristic;
        /// <summary>
        /// 0 while open and 1 once closed; Interlocked.Exchange lets only the first of Dispose or a
        /// disconnect event see 0.
        /// </summary>
        private int isClosed;

        public override event EventHandler Disconnected;
        public override event NotifyUpdatedEventHandler NotifyUpdated;

        /// <summary>
        /// The name comes from the advert the connection was made from; it is not read from the
        /// device again.
        /// </summary>
        public override string MeshName => Advertisement.Name;

        /// <summary>
        /// Built from the advertised device ID, so the session's ProxyDeviceId is that ID on every
        /// platform.
        /// </summary>
        public override byte[] MacAddress { get; }
        public override MeshRspAdvertisement Advertisement { get; }

        /// <summary>
        /// Fast mode writes OTA packets without waiting for the device's response.
        /// </summary>
        public override bool OtaFastMode
        {
            get => otaCharacteristic.WriteType == CharacteristicWriteType.WithoutResponse;
            // Applies to every later WriteOtaAsync, since WriteAsync writes with the
            // characteristic's own write type.
            set => otaCharacteristic.WriteType = value ? CharacteristicWriteType.WithoutResponse : CharacteristicWriteType.WithResponse;
        }

        /// <summary>
        /// Private, so the only way to build one is ConnectAsync, after every characteristic was
        /// found.
        /// </summary>
        private BleMeshConnection(IAdapter adapter, MeshDeviceInformation information, ICharacteristic pairCharacteristic,
            ICharacteristic commandCharacteristic, ICharacteristic notifyCharacteristic, ICharacteristic otaCharacteristic)
        {
            this.adapter = adapter;
            device = information.Device;
            Advertisement = information.Advertisement;
            MacAddress = MeshHelper.GetMacAddressFromDeviceId(information.Advertisement.DeviceId);
            this.pairCharacteristic = pairCharacteristic;
            this.commandCharacteristic = commandCharacteristic;
            this.notifyCharacteristic = notifyCharacteristic;
            this.otaCharacteristic = otaCharacteristic;

            // Both adapter events go to one handler, which filters by device ID, since the adapter
            // reports every device it handles.
            adapter.DeviceConnectionLost += Adapter_DeviceDisconnected;
            adapter.DeviceDisconnected += Adapter_DeviceDisconnected;
            // Attached before SubscribeNotifyAsync can start updates, so no notification arrives
            // unhandled.
            notifyCharacteristic.ValueUpdated += NotifyCharacteristic_ValueUpdated;
        }

        /// <summary>
        /// Connects to the device and looks up the proxy service and its four characteristics. On
        /// any failure the device is disconnected again and the exception is passed on.
        /// </summary>
        public static async Task<BleMeshConnection> ConnectAsync(IAdapter adapter, MeshDeviceInformation information, CancellationToken cancellationToken)
        {
            // The parameters are autoConnect off and forceBleTransport on.
            await adapter.ConnectToDeviceAsync(information.Device, new ConnectParameters(false, true), cancellationToken);
            // The try begins after the connect, so a connect that fails has nothing to undo.
            try
            {
                // A missing service comes back as null and is turned into an IOException that the
                // catch below still handles.
                var service = await information.Device.GetServiceAsync(GattProxyService, cancellationToken)
                    ?? throw new IOException("The mesh proxy service is missing.");

                // The four lookups run one after another, since each argument's await finishes
                // before the next is evaluated.
                return new BleMeshConnection(adapter, information,
                    await GetCharacteristicAsync(service, GattPairCharacteristic),
                    await GetCharacteristicAsync(service, GattCommandCharacteristic),
                    await GetCharacteristicAsync(service, GattNotifyCharacteristic),
                    await GetCharacteristicAsync(service, GattOtaCharacteristic));
            }
            catch (Exception)
            {
                // If this disconnect throws, its exception replaces the original one.
                await adapter.DisconnectDeviceAsync(information.Device);
                throw;
            }
        }

        private static async Task<ICharacteristic> GetCharacteristicAsync(IService service, Guid id)
        {
            return await service.GetCharacteristicAsync(id)
                ?? throw new IOException($"The mesh characteristic {id} is missing.");
        }

        /// <summary>
        /// All four Write methods share this, so a refused write fails the same way on each
        /// characteristic.
        /// </summary>
        private static async Task WriteAsync(ICharacteristic characteristic, byte[] data, CancellationToken cancellationToken)
        {
            // Plugin.BLE reports a refused write as false rather than throwing.
            if (!await characteristic.WriteAsync(data, cancellationToken))
            {
                throw new IOException($"Writing the mesh characteristic {characteristic.Id} failed.");
            }
        }

        public override Task WritePairAsync(byte[] data, CancellationToken cancellationToken = default(CancellationToken))
        {
            return WriteAsync(pairCharacteristic, data, cancellationToken);
        }

        /// <summary>
        /// Reads pass the bytes on as Plugin.BLE returns them; only writes are checked.
        /// </summary>
        public override Task<byte[]> ReadPairAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            return pairCharacteristic.ReadAsync(cancellationToken);
        }

        public override Task WriteCommandAsync(byte[] data, CancellationToken cancellationToken = default(CancellationToken))
        {
            return WriteAsync(commandCharacteristic, data, cancellationToken);
        }

        public override Task WriteNotifyAsync(byte[] data, CancellationToken cancellationToken = default(CancellationToken))
        {
            return WriteAsync(notifyCharacteristic, data, cancellationToken);
        }

        /// <summary>
        /// NotifyUpdated fires only after this has started updates on the notify characteristic.
        /// </summary>
        public override Task SubscribeNotifyAsync()
        {
            return notifyCharacteristic.StartUpdatesAsync();
        }

        public override Task WriteOtaAsync(byte[] data, CancellationToken cancellationToken = default(CancellationToken))
        {
            return WriteAsync(otaCharacteristic, data, cancellationToken);
        }

        public override Task<byte[]> ReadOtaAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            return otaCharacteristic.ReadAsync(cancellationToken);
        }

        private void NotifyCharacteristic_ValueUpdated(object sender, CharacteristicUpdatedEventArgs e)
        {
            // Copied, so a later notification cannot change the bytes a handler still reads.
            NotifyUpdated?.Invoke(this, new NotifyUpdatedEventArgs((byte[])e.Characteristic.Value.Clone()));
        }

        private void Adapter_DeviceDisconnected(object sender, DeviceEventArgs e)
        {
            // Other devices' events are ignored. The exchange returns 0 only once, so a
            // connection-lost event followed by a disconnected event raises Disconnected a single
            // time.
            if (e.Device.Id == device.Id && Interlocked.Exchange(ref isClosed, 1) == 0)
            {
                Disconnected?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Disconnects without raising Disconnected, and may be called more than once.
        /// </summary>
        public override void Dispose()
        {
            // Set first, so a disconnect event caused by the disconnect below finds 1 and raises
            // nothing.
            Interlocked.Exchange(ref isClosed, 1);
            adapter.DeviceConnectionLost -= Adapter_DeviceDisconnected;
            adapter.DeviceDisconnected -= Adapter_DeviceDisconnected;
            notifyCharacteristic.ValueUpdated -= NotifyCharacteristic_ValueUpdated;
            // Not awaited, so Dispose returns at once; the continuation runs only when the
            // disconnect faults, and it logs the failure.
            adapter.DisconnectDeviceAsync(device).ContinueWith(
                t => LogService.Write(LogType.Bluetooth, "Disconnecting failed: {0}", t.Exception.InnerException.Message),
                TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
