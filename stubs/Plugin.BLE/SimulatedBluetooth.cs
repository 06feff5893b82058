// Stands in for the Bluetooth radio and the real devices: the adapter, scanning, connections and the mesh GATT server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Abstractions.Exceptions;
using Syrivan.BradeFen;

namespace Plugin.BLE.Simulation
{
    public class SimulatedBluetoothLE : IBluetoothLE
    {
        /// <summary>
        /// Always On here; in Plugin.BLE this follows the platform adapter's actual state.
        /// </summary>
        public BluetoothState State => BluetoothState.On;
        public IAdapter Adapter { get; } = new SimulatedAdapter();
    }

    public class SimulatedAdapter : IAdapter
    {
        private const int AdvertisingInterval = 200;
        private CancellationTokenSource scanCts;

        public event EventHandler<DeviceEventArgs> DeviceAdvertised;
        public event EventHandler<DeviceEventArgs> DeviceDiscovered;
        public event EventHandler<DeviceEventArgs> DeviceDisconnected;
        public event EventHandler<DeviceErrorEventArgs> DeviceConnectionLost;

        public bool IsScanning { get; private set; }
        public int ScanTimeout { get; set; } = 10000;
        /// <summary>
        /// Stored but never read by the scan below; in Plugin.BLE it selects the scan settings
        /// passed to the platform on Android.
        /// </summary>
        public ScanMode ScanMode { get; set; }

        /// <summary>
        /// Raises DeviceDiscovered once and DeviceAdvertised every interval for each powered node, until the timeout or a stop.
        /// </summary>
        public async Task StartScanningForDevicesAsync(Guid[] serviceUuids = null, Func<IDevice, bool> deviceFilter = null, bool allowDuplicatesKey = false, CancellationToken cancellationToken = default)
        {
            // serviceUuids is never used in this scan, so every powered node is reported; in
            // Plugin.BLE the UUIDs are handed to the platform scan as a filter.
            if (IsScanning)
            {
                return;
            }
            var cts = scanCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var token = cts.Token;
            var end = DateTime.UtcNow.AddMilliseconds(ScanTimeout);
            var seen = new HashSet<Guid>();
            IsScanning = true;
            try
            {
                while (!token.IsCancellationRequested)
                {
                    foreach (var node in SimulatedMeshRadio.Nodes.Where(n => n.IsOnline))
                    {
                        var device = node.Device;
                        device.Advertise();
                        if (deviceFilter != null && !deviceFilter(device))
                        {
                            continue;
                        }
                        var first = seen.Add(device.Id);
                        if (first)
                        {
                            DeviceDiscovered?.Invoke(this, new DeviceEventArgs { Device = device });
                        }
                        // Without allowDuplicatesKey a device is advertised once per scan here; in
                        // Plugin.BLE DeviceAdvertised is raised for every advertisement the
                        // platform reports, not only the first.
                        if (first || allowDuplicatesKey)
                        {
                            DeviceAdvertised?.Invoke(this, new DeviceEventArgs { Device = device });
                        }
                    }
                    if (DateTime.UtcNow >= end)
                    {
                        break;
                    }
                    await Task.Delay(AdvertisingInterval, token);
                }
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                // A scan started after this one was stopped keeps its flag.
                if (scanCts == cts)
                {
                    IsScanning = false;
                }
            }
        }

        /// <summary>
        /// The scan has stopped when this returns, so a scan started right after it runs.
        /// </summary>
        public Task StopScanningForDevicesAsync()
        {
            scanCts?.Cancel();
            IsScanning = false;
            return Task.CompletedTask;
        }

        public async Task ConnectToDeviceAsync(IDevice device, ConnectParameters connectParameters = default, CancellationToken cancellationToken = default)
        {
            // connectParameters is ignored and the delay is a fixed 20 ms; in Plugin.BLE the
            // parameters reach the platform connect call, such as autoConnect on Android.
            await Task.Delay(20, cancellationToken);
            var simulated = (SimulatedDevice)device;
            if (!simulated.Connect(this))
            {
                throw new DeviceConnectionException("The device does not answer.");
            }
        }

        public Task DisconnectDeviceAsync(IDevice device)
        {
            if (((SimulatedDevice)device).Disconnect())
            {
                DeviceDisconnected?.Invoke(this, new DeviceEventArgs { Device = device });
            }
            return Task.CompletedTask;
        }

        internal void RaiseConnectionLost(IDevice device)
        {
            DeviceConnectionLost?.Invoke(this, new DeviceErrorEventArgs { Device = device });
        }
    }

    /// <summary>
    /// A node seen through the radio, and while connected its GATT server: pair, command, notify and OTA characteristics.
    /// The "MAC" is the device id little-endian followed by FF FF, as the app derives it.
    /// </summary>
    public class SimulatedDevice : IDevice
    {
        internal const string DefaultMeshName = "Default Mesh";
        internal const string DefaultMeshPassword = "default";

        private readonly SimulatedMeshNode node;
        private readonly byte[] mac;
        private readonly SimulatedService service;
        private SimulatedAdapter adapter;
        private byte[] sessionKey;
        private byte[] pairReply = new byte[] { MeshOpcode.PAIR_ENC_FAIL };
        private readonly byte[][] configuration = new byte[3][];
        private int notifySequence;
        private readonly List<byte> otaImage = new List<byte>();

        public Guid Id { get; }
        public string Name { get; private set; }
        public int Rssi { get; private set; }
        internal DeviceState State { get; private set; }
        public IList<AdvertisementRecord> AdvertisementRecords { get; private set; } = new List<AdvertisementRecord>();

        internal SimulatedDevice(SimulatedMeshNode node)
        {
            this.node = node;
            mac = BitConverter.GetBytes(node.DeviceId).Concat(new byte[] { 0xFF, 0xFF }).ToArray();
            Id = new Guid((int)node.DeviceId, 0x5eed, 0, new byte[8]);
            service = new SimulatedService(this);
            Advertise();
        }

        internal static string GetString(byte[] padded)
        {
            return Encoding.UTF8.GetString(padded).TrimEnd('\0');
        }

        internal void Advertise()
        {
            lock (SimulatedMeshRadio.Sync)
            {
                Name = node.MeshName;
                Rssi = node.Rssi;
                AdvertisementRecords = new List<AdvertisementRecord>
                {
                    new AdvertisementRecord(AdvertisementRecordType.Flags, new byte[] { 0x06 }),
                    new AdvertisementRecord(AdvertisementRecordType.CompleteLocalName, Encoding.UTF8.GetBytes(node.MeshName)),
                    new AdvertisementRecord(AdvertisementRecordType.ManufacturerSpecificData, node.GetRspRecord())
                };
            }
        }

        public Task<IService> GetServiceAsync(Guid id, CancellationToken cancellationToken = default)
        {
            return Task.FromResult<IService>(State == DeviceState.Connected && id == MeshConnection.GattProxyService ? service : null);
        }

        public void Dispose()
        {
        }

        internal bool Connect(SimulatedAdapter adapter)
        {
            lock (SimulatedMeshRadio.Sync)
            {
                if (!node.IsOnline)
                {
                    return false;
                }
                this.adapter = adapter;
                sessionKey = null;
                pairReply = new byte[] { MeshOpcode.PAIR_ENC_FAIL };
                service.Notify.IsUpdating = false;
                otaImage.Clear();
                State = DeviceState.Connected;
                return true;
            }
        }

        internal bool Disconnect()
        {
            lock (SimulatedMeshRadio.Sync)
            {
                var wasConnected = State == DeviceState.Connected;
                State = DeviceState.Disconnected;
                sessionKey = null;
                return wasConnected;
            }
        }

        /// <summary>
        /// The node ends the link itself (reboot, kickout); queued behind the pending notifications.
        /// </summary>
        internal void DropLink()
        {
            service.Notify.Enqueue(() =>
            {
                if (Disconnect())
                {
                    adapter?.RaiseConnectionLost(this);
                }
            });
        }

        internal byte[] Read(Guid characteristic)
        {
            lock (SimulatedMeshRadio.Sync)
            {
                if (State != DeviceState.Connected)
                {
                    throw new InvalidOperationException("The device is not connected.");
                }
                // The OTA characteristic always reports success (0xE0).
                return characteristic == MeshConnection.GattPairCharacteristic ? pairReply : new byte[] { 0xE0 };
            }
        }

        internal bool Write(Guid characteristic, byte[] data)
        {
            lock (SimulatedMeshRadio.Sync)
            {
                if (State != DeviceState.Connected)
                {
                    return false;
                }
                if (characteristic == MeshConnection.GattPairCharacteristic)
                {
                    WritePair(data);
                }
                else if (characteristic == MeshConnection.GattCommandCharacteristic)
                {
                    WriteCommand(data);
                }
                else if (characteristic == MeshConnection.GattOtaCharacteristic)
                {
                    WriteOta(data);
                }
                return true;
            }
        }

        /// <summary>
        /// Login (0x0C -> 0x0D or 0x0E) against the node's own name and password; configure (0x04, 0x05, 0x06 -> 0x07).
        /// </summary>
        private void WritePair(byte[] data)
        {
            switch (data[0])
            {
                case MeshOpcode.PAIR_ENC_REQ:
                    var clientSeed = data.Skip(1).Take(8).ToArray();
                    var secret = MeshCrypto.GenerateSecret(node.MeshName, node.MeshPassword);
                    if (!MeshCrypto.EncryptSecret(secret, clientSeed).Take(8).SequenceEqual(data.Skip(9).Take(8)))
                    {
                        sessionKey = null;
                        pairReply = new byte[] { MeshOpcode.PAIR_ENC_FAIL };
                        return;
                    }
                    var deviceSeed = MeshCrypto.GenerateSeed();
                    sessionKey = MeshCrypto.GenerateSessionKey(secret, clientSeed, deviceSeed);
                    pairReply = new byte[] { MeshOpcode.PAIR_ENC_RSP }.Concat(deviceSeed).Concat(MeshCrypto.EncryptSecret(secret, deviceSeed).Take(8)).ToArray();
                    break;
                case MeshOpcode.PAIR_NETWORK_NAME:
                case MeshOpcode.PAIR_PASS:
                case MeshOpcode.PAIR_LTK:
                    if (sessionKey == null)
                    {
                        return;
                    }
                    configuration[data[0] - MeshOpcode.PAIR_NETWORK_NAME] = Decrypt(data.Skip(1).Take(16).ToArray(), sessionKey);
                    if (data[0] == MeshOpcode.PAIR_LTK && configuration.All(x => x != null))
                    {
                        var combined = new byte[16];
                        for (int i = 0; i < 16; i++)
                        {
                            combined[i] = (byte)(configuration[0][i] ^ configuration[1][i] ^ configuration[2][i]);
                        }
                        pairReply = new byte[] { MeshOpcode.PAIR_CONFIRM }.Concat(MeshCrypto.Encrypt(combined, sessionKey)).ToArray();
                        node.SetCredentials(GetString(configuration[0]), GetString(configuration[1]), configuration[2]);
                        Array.Clear(configuration, 0, 3);
                    }
                    break;
            }
        }

        /// <summary>
        /// The inverse of MeshCrypto.Encrypt: AES-128-ECB decryption on the reversed key and block, result reversed.
        /// </summary>
        private static byte[] Decrypt(byte[] ciphertext, byte[] key)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = key.Reverse().ToArray();
                var plaintext = aes.DecryptEcb(ciphertext.Reverse().ToArray(), PaddingMode.None);
                Array.Reverse(plaintext);
                return plaintext;
            }
        }

        /// <summary>
        /// Wire: seq(3) MIC(2) CTR(dst opcode vendor params). The proxy hands the command to every node of its mesh
        /// and sends their replies as notifications.
        /// </summary>
        private void WriteCommand(byte[] data)
        {
            if (sessionKey == null || data.Length < 10)
            {
                return;
            }
            var sequence = data[0] | data[1] << 8 | data[2] << 16;
            var padded = data.Take(3).Concat(new byte[2]).Concat(data.Skip(3)).ToArray();
            var plain = MeshCrypto.DecryptCommand(padded, sessionKey, MeshCrypto.GenerateServerIV(mac, sequence));
            if (plain == null)
            {
                return;
            }
            var destination = BitConverter.ToUInt16(plain, 7);
            var opcode = plain[9];
            var vendorId = BitConverter.ToUInt16(plain, 10);
            var parameters = plain.Skip(12).ToArray();

            var replies = new List<SimulatedReply>();
            var afterwards = new List<Action>();
            foreach (var member in SimulatedMeshRadio.MeshOf(node))
            {
                var after = member.Handle(destination, opcode, vendorId, parameters, member == node, replies);
                if (after != null)
                {
                    afterwards.Add(after);
                }
            }
            foreach (var reply in replies)
            {
                Notify(reply);
            }
            afterwards.ForEach(a => a());
        }

        /// <summary>
        /// Reply: seq(3) src(2) MIC(2) CTR(opcode vendor params), encrypted with the client IV.
        /// </summary>
        private void Notify(SimulatedReply reply)
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write(BitConverter.GetBytes(notifySequence++ & 0xFFFFFF), 0, 3);
            writer.Write(reply.Source);
            writer.Write(reply.Opcode);
            writer.Write(reply.VendorId);
            writer.Write(reply.Parameters);
            var plain = stream.ToArray();
            var encrypted = MeshCrypto.EncryptCommand(plain, sessionKey, MeshCrypto.GenerateClientIV(mac, plain));
            var packet = encrypted.Take(3).Concat(plain.Skip(3).Take(2)).Concat(encrypted.Skip(3)).ToArray();
            service.Notify.Push(packet);
        }

        /// <summary>
        /// Data packets: index(2) data(16) crc(2); the 4-byte packet ends the image, and the node reboots with it.
        /// The new firmware version is read from the image's first 4 bytes (uint32 little-endian, the same ASCII
        /// form as the advertised version); the cloud stand-in puts the version there.
        /// </summary>
        private void WriteOta(byte[] data)
        {
            if (data.Length == 20)
            {
                otaImage.AddRange(data.Skip(2).Take(16));
                return;
            }
            if (otaImage.Count >= 4)
            {
                node.FirmwareVersion = BitConverter.ToUInt32(otaImage.ToArray(), 0);
            }
            otaImage.Clear();
            service.Notify.Enqueue(node.Reboot);
        }
    }

    public class SimulatedService : IService
    {
        private readonly Dictionary<Guid, SimulatedCharacteristic> characteristics;

        public IDevice Device { get; }
        internal SimulatedCharacteristic Notify { get; }

        internal SimulatedService(SimulatedDevice device)
        {
            Device = device;
            Notify = new SimulatedCharacteristic(this, MeshConnection.GattNotifyCharacteristic);
            characteristics = new[] { MeshConnection.GattCommandCharacteristic, MeshConnection.GattOtaCharacteristic, MeshConnection.GattPairCharacteristic }
                .Select(id => new SimulatedCharacteristic(this, id))
                .Append(Notify)
                .ToDictionary(c => c.Id);
        }

        public Task<ICharacteristic> GetCharacteristicAsync(Guid id)
        {
            characteristics.TryGetValue(id, out var characteristic);
            return Task.FromResult<ICharacteristic>(characteristic);
        }

        public void Dispose()
        {
        }
    }

    public class SimulatedCharacteristic : ICharacteristic
    {
        private Task delivery = Task.CompletedTask;

        public Guid Id { get; }
        public byte[] Value { get; private set; }
        public CharacteristicWriteType WriteType { get; set; }
        internal IService Service { get; }
        public event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;
        internal bool IsUpdating { get; set; }

        internal SimulatedCharacteristic(IService service, Guid id)
        {
            Service = service;
            Id = id;
        }

        private SimulatedDevice Device => (SimulatedDevice)Service.Device;

        /// <summary>
        /// The token is ignored and the read completes at once from in-memory state; in Plugin.BLE
        /// the read goes to the device and can be cancelled.
        /// </summary>
        public Task<byte[]> ReadAsync(CancellationToken cancellationToken = default)
        {
            Value = Device.Read(Id);
            return Task.FromResult(Value);
        }

        /// <summary>
        /// WriteType is never consulted, so every write behaves the same; in Plugin.BLE it chooses
        /// between a write with response and one without.
        /// </summary>
        public Task<bool> WriteAsync(byte[] data, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(Device.Write(Id, data));
        }

        /// <summary>
        /// Only sets the flag that Push checks and Connect clears; in Plugin.BLE this enables
        /// notifications on the device itself.
        /// </summary>
        public Task StartUpdatesAsync(CancellationToken cancellationToken = default)
        {
            IsUpdating = true;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Runs an action after everything queued before it, off the writer's thread.
        /// </summary>
        internal void Enqueue(Action action)
        {
            lock (this)
            {
                delivery = delivery.ContinueWith(_ => action(), TaskScheduler.Default);
            }
        }

        internal void Push(byte[] value)
        {
            Enqueue(() =>
            {
                if (IsUpdating && Device.State == DeviceState.Connected)
                {
                    Value = value;
                    ValueUpdated?.Invoke(this, new CharacteristicUpdatedEventArgs(this));
                }
            });
        }
    }
}
