// Stands in for the Bluetooth radio and the real devices: one simulated mesh node, its state and its answers to mesh commands.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Syrivan.BradeFen;
using Syrivan.BradeFen.Command;

namespace Plugin.BLE.Simulation
{
    /// <summary>
    /// One entry of the device list file: a device as it leaves the factory (or as a test wants it).
    /// </summary>
    public class SimulatedDeviceSpec
    {
        public uint DeviceId { get; set; }
        /// <summary>Lamp, LampAdvanced, LightInterface, DaliInterface, SwitchInterface, BatterySwitch, BatterySwitchScheduling.</summary>
        public string Kind { get; set; } = "Lamp";
        public string MeshName { get; set; } = "Default Mesh";
        public string MeshPassword { get; set; } = "default";
        public ushort MeshAddress { get; set; }
        public ushort ManufacturerId { get; set; } = 1;
        public ushort ProductId { get; set; } = 1;
        /// <summary>Firmware version; ASCII read little-endian, e.g. 858926641 is "1.23".</summary>
        public uint Version { get; set; } = 0x33322E31;
        public int Rssi { get; set; } = -60;
        /// <summary>Minutes of level history the statistics start with.</summary>
        public int StatisticsMinutes { get; set; }
        /// <summary>The levels of that history, oldest first, one a minute; when given, they are the history instead.</summary>
        public List<byte> StatisticsLevels { get; set; }
        /// <summary>The motion sensor model the module carries (MsModel code), 0 for none.</summary>
        public byte SensorModel { get; set; }
        /// <summary>The active level (BsConfigType.LevelActive) the device leaves the factory with.</summary>
        public byte LevelActive { get; set; }
    }

    /// <summary>
    /// The simulated devices behind the adapter. The host loads a file; tests give their own list.
    /// Every node answers the motion and luminance sensor families besides its own, as the modules carry those sensors.
    /// </summary>
    public static class SimulatedMeshRadio
    {
        internal static readonly object Sync = new object();
        private static List<SimulatedMeshNode> nodes = new List<SimulatedMeshNode>();

        public static IReadOnlyList<SimulatedMeshNode> Nodes
        {
            get
            {
                lock (Sync)
                {
                    return nodes.ToList();
                }
            }
        }

        public static void LoadFile(string path)
        {
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip };
            Use(JsonSerializer.Deserialize<List<SimulatedDeviceSpec>>(File.ReadAllText(path), options));
        }

        public static void Use(IEnumerable<SimulatedDeviceSpec> specs)
        {
            lock (Sync)
            {
                nodes = specs.Select(s => new SimulatedMeshNode(s)).ToList();
            }
        }

        public static SimulatedMeshNode Find(uint deviceId)
        {
            return Nodes.FirstOrDefault(n => n.DeviceId == deviceId);
        }

        /// <summary>
        /// The powered nodes that share the proxy's mesh name, password and key; the proxy relays to them.
        /// </summary>
        internal static List<SimulatedMeshNode> MeshOf(SimulatedMeshNode proxy)
        {
            return nodes.Where(n => n.IsOnline && n.MeshName == proxy.MeshName && n.MeshPassword == proxy.MeshPassword && n.Ltk.SequenceEqual(proxy.Ltk)).ToList();
        }
    }

    /// <summary>
    /// A reply a node sends back through the proxy (src = the node's mesh address).
    /// </summary>
    internal class SimulatedReply
    {
        public ushort Source;
        public byte Opcode;
        public ushort VendorId;
        public byte[] Parameters;
    }

    public class SimulatedMeshNode
    {
        private static readonly Dictionary<string, ushort> profiles = new Dictionary<string, ushort>(StringComparer.OrdinalIgnoreCase)
        {
            { "Lamp", 0x1000 }, { "LampAdvanced", 0x1001 }, { "LightInterface", 0x1100 }, { "DaliInterface", 0x1101 },
            { "SwitchInterface", 0x1102 }, { "BatterySwitch", 0x1200 }, { "BatterySwitchScheduling", 0x1201 }
        };

        private readonly SimulatedDeviceSpec spec;
        private readonly Dictionary<(ushort, bool, byte), uint> values = new Dictionary<(ushort, bool, byte), uint>();
        private readonly List<ushort> groups = new List<ushort>();
        private readonly byte[] pendingCredentials = new byte[48];
        private ushort? pendingAddress;
        private ushort? pendingGroup;
        private byte statusSequence;
        // Per-minute level history, oldest first; the statistics commands read it newest first.
        private readonly List<byte> history = new List<byte>();
        private DateTime historyEnd;
        private readonly Dictionary<ushort, List<byte>> snapshots = new Dictionary<ushort, List<byte>>();
        private ushort lastSnapshot;

        public uint DeviceId { get; }
        public ushort ProfileId { get; }
        public ushort ManufacturerId { get; }
        public ushort ProductId { get; }
        public int Rssi { get; }
        public string MeshName { get; private set; }
        public string MeshPassword { get; private set; }
        internal byte[] Ltk { get; private set; } = new byte[16];
        public ushort MeshAddress { get; private set; }
        public IReadOnlyList<ushort> Groups => groups.ToList();
        public byte Level { get; private set; }
        public byte Priority { get; private set; }
        public uint FirmwareVersion { get; internal set; }
        /// <summary>Blink and commission (identify) requests received.</summary>
        public int IdentifyCount { get; private set; }
        public bool IsOnline { get; internal set; } = true;

        internal SimulatedDevice Device { get; }

        internal SimulatedMeshNode(SimulatedDeviceSpec spec)
        {
            this.spec = spec;
            DeviceId = spec.DeviceId;
            ProfileId = profiles[spec.Kind];
            ManufacturerId = spec.ManufacturerId;
            ProductId = spec.ProductId;
            Rssi = spec.Rssi;
            FirmwareVersion = spec.Version;
            MeshName = spec.MeshName;
            MeshPassword = spec.MeshPassword;
            MeshAddress = spec.MeshAddress;
            history.AddRange(spec.StatisticsLevels ?? Enumerable.Repeat((byte)0, spec.StatisticsMinutes));
            historyEnd = DateTime.Now;
            Device = new SimulatedDevice(this);
        }

        public uint GetConfig(ushort vendorId, byte type)
        {
            lock (SimulatedMeshRadio.Sync)
            {
                return GetValue(vendorId, true, type);
            }
        }

        public uint GetProperty(ushort vendorId, byte type)
        {
            lock (SimulatedMeshRadio.Sync)
            {
                return GetValue(vendorId, false, type);
            }
        }

        /// <summary>
        /// A stored value, else 0; the active level is the factory one, a DALI interface is never busy commissioning,
        /// the motion sensor detects the model it carries and the luminance sensor reads 10 lux a level of the light its mesh gives.
        /// </summary>
        private uint GetValue(ushort vendorId, bool isConfig, byte type)
        {
            if (values.TryGetValue((vendorId, isConfig, type), out var value))
            {
                return value;
            }
            if (vendorId == MeshOpcode.BS_VENDOR_ID && isConfig && type == (byte)BsConfigType.LevelActive)
            {
                return spec.LevelActive;
            }
            if (vendorId == MeshOpcode.MS_VENDOR_ID && !isConfig && type == (byte)MsPropertyType.DetectedModel)
            {
                return spec.SensorModel;
            }
            if (vendorId == MeshOpcode.LS_VENDOR_ID && !isConfig && type == (byte)LsPropertyType.RealtimeValue)
            {
                var lamps = SimulatedMeshRadio.MeshOf(this);
                // The luminance reading is computed, not measured. It is the average level of the
                // powered nodes that share this node's mesh name, password and key, times 10. For
                // example, levels 100 and 0 give 50 × 10 = 500. A node whose mesh holds no powered
                // node reads 0.
                return lamps.Count == 0 ? 0 : (uint)(lamps.Average(n => n.Level) * 10);
            }
            // Unless a value was stored for it, a DALI interface's commissioning state reads
            // Success, so no commissioning run is ever simulated.
            return vendorId == MeshOpcode.DL_VENDOR_ID && !isConfig && type == (byte)DlPropertyType.CommissioningState ? (uint)DlCommissioningState.Success : 0;
        }

        internal void SetCredentials(string meshName, string meshPassword, byte[] ltk)
        {
            MeshName = meshName;
            MeshPassword = meshPassword;
            Ltk = ltk;
        }

        /// <summary>
        /// The 29-byte scan response record: manufacturer, product, device id, profile, status, mesh address, version.
        /// </summary>
        internal byte[] GetRspRecord()
        {
            var data = new byte[MeshRspAdvertisement.Length];
            var writer = new BinaryWriter(new MemoryStream(data));
            writer.Write(ManufacturerId);
            writer.Write(ProductId);
            writer.Write(DeviceId);
            writer.Write(ProfileId);
            // The status byte of the scan record is fixed at 0 here.
            writer.Write((byte)0);
            writer.Write(MeshAddress);
            writer.Write(FirmwareVersion);
            return data;
        }

        private bool IsAddressed(ushort destination, bool isProxy)
        {
            return destination == Syrivan.BradeFen.MeshAddress.Broadcast
                || (destination == Syrivan.BradeFen.MeshAddress.Local && isProxy)
                || (destination == MeshAddress && MeshAddress != 0)
                || groups.Contains(destination);
        }

        /// <summary>
        /// Applies one mesh command and adds this node's replies. Returns what the proxy must do
        /// after sending the replies (reboot or leave the mesh), or null.
        /// </summary>
        internal Action Handle(ushort destination, byte opcode, ushort vendorId, byte[] parameters, bool isProxy, List<SimulatedReply> replies)
        {
            if (!IsAddressed(destination, isProxy))
            {
                return null;
            }
            var reader = new BinaryReader(new MemoryStream(parameters));
            var output = new MemoryStream();
            var writer = new BinaryWriter(output);
            Action after = null;

            if (vendorId == MeshOpcode.LGT_VENDOR_ID && opcode == MeshOpcode.LGT_CMD_DEVICE_STATUS_REQUEST)
            {
                // The status reply fills only level and priority. The eight bytes after them are
                // zero.
                writer.Write(new byte[] { Level, Priority, 0, 0, 0, 0, 0, 0, 0, 0 });
            }
            else if (vendorId == MeshOpcode.BS_VENDOR_ID)
            {
                if (!HandleBase(opcode, reader, writer, replies, ref after))
                {
                    return after;
                }
            }
            else if (vendorId == MeshOpcode.ST_VENDOR_ID)
            {
                if (!HandleStatistics(opcode, reader, writer))
                {
                    return null;
                }
            }
            else if (vendorId == MeshOpcode.LT_VENDOR_ID || vendorId == MeshOpcode.LI_VENDOR_ID || vendorId == MeshOpcode.DL_VENDOR_ID
                || vendorId == MeshOpcode.SW_VENDOR_ID || vendorId == MeshOpcode.MS_VENDOR_ID || vendorId == MeshOpcode.LS_VENDOR_ID)
            {
                if (!HandleValues(vendorId, opcode, reader, writer))
                {
                    return null;
                }
            }
            else
            {
                return null;
            }
            replies.Add(new SimulatedReply { Source = MeshAddress, Opcode = (byte)(opcode + 1), VendorId = vendorId, Parameters = output.ToArray() });
            return after;
        }

        /// <summary>
        /// Property (0xF0/0xF2) and config (0xF4/0xF6/0xF8) requests of the light, interface, switch and sensor families.
        /// </summary>
        private bool HandleValues(ushort vendorId, byte opcode, BinaryReader reader, BinaryWriter writer)
        {
            var type = reader.ReadByte();
            writer.Write(type);
            switch (opcode)
            {
                case 0xF0:
                case 0xF4:
                    writer.Write(GetValue(vendorId, opcode == 0xF4, type));
                    return true;
                case 0xF2:
                    values[(vendorId, false, type)] = reader.ReadUInt32();
                    writer.Write(true);
                    return true;
                case 0xF6:
                    values[(vendorId, true, type)] = reader.ReadUInt32();
                    writer.Write(true);
                    return reader.ReadBoolean();
                case 0xF8:
                    // Silence means the value is valid; a reply tells a mismatch.
                    return GetValue(vendorId, true, type) != reader.ReadUInt32();
            }
            return false;
        }

        private bool HandleBase(byte opcode, BinaryReader reader, BinaryWriter writer, List<SimulatedReply> replies, ref Action after)
        {
            // Requests that carry a device id go to that device only, or to all with 0xFFFFFFFF.
            if (opcode == MeshOpcode.BS_CMD_PROPERTY_QUERY_REQUEST || opcode == MeshOpcode.BS_CMD_CONTROL_REQUEST || opcode == MeshOpcode.BS_CMD_MESHADDR_SET_REQUEST || opcode == MeshOpcode.BS_CMD_MESHINFO_SET_REQUEST || opcode == MeshOpcode.BS_CMD_KICKOUT_REQUEST || opcode == MeshOpcode.BS_CMD_PING_REQUEST)
            {
                var deviceId = reader.ReadUInt32();
                if (deviceId != DeviceId && deviceId != uint.MaxValue)
                {
                    return false;
                }
                writer.Write(DeviceId);
            }
            switch (opcode)
            {
                case MeshOpcode.BS_CMD_PING_REQUEST:
                    writer.Write(reader.ReadUInt32());
                    if ((reader.ReadUInt16() & (ushort)BsPingOperation.GlobalReceiver) != 0)
                    {
                        foreach (var node in SimulatedMeshRadio.MeshOf(this))
                        {
                            replies.Add(node.OnlineStatus());
                        }
                    }
                    return true;
                case MeshOpcode.BS_CMD_SCAN_REQUEST:
                    writer.Write(DeviceId);
                    writer.Write(ProfileId);
                    writer.Write((byte)0);
                    // The scan reply also has a fixed 0 byte, and reports on/off only as Level >
                    // 0.
                    writer.Write(Level > 0);
                    return true;
                case MeshOpcode.BS_CMD_PROPERTY_QUERY_REQUEST:
                    var type = reader.ReadByte();
                    writer.Write(type);
                    switch ((BsPropertyType)type)
                    {
                        case BsPropertyType.ManufacturerId: writer.Write((uint)ManufacturerId); break;
                        case BsPropertyType.ProductId: writer.Write((uint)ProductId); break;
                        case BsPropertyType.ProfileId: writer.Write((uint)ProfileId); break;
                        case BsPropertyType.FirmwareVersion: writer.Write(FirmwareVersion); break;
                        default: writer.Write(GetValue(MeshOpcode.BS_VENDOR_ID, false, type)); break;
                    }
                    return true;
                case MeshOpcode.BS_CMD_PROPERTY_SET_REQUEST:
                    return HandleValues(MeshOpcode.BS_VENDOR_ID, 0xF2, reader, writer);
                case MeshOpcode.BS_CMD_CONFIG_QUERY_REQUEST:
                case MeshOpcode.BS_CMD_CONFIG_SET_REQUEST:
                case MeshOpcode.BS_CMD_CONFIG_VALIDATE_REQUEST:
                    return HandleValues(MeshOpcode.BS_VENDOR_ID, opcode, reader, writer);
                case MeshOpcode.BS_CMD_CONTROL_REQUEST:
                    var operation = reader.ReadByte();
                    writer.Write(operation);
                    switch ((BsControlOperation)operation)
                    {
                        case BsControlOperation.Blink:
                        case BsControlOperation.Commission:
                            IdentifyCount++;
                            break;
                        case BsControlOperation.Off:
                        case BsControlOperation.On:
                        case BsControlOperation.Toggle:
                            var on = (BsControlOperation)operation == BsControlOperation.On
                                || ((BsControlOperation)operation == BsControlOperation.Toggle && Level == 0);
                            SetLevel(on ? (byte)100 : (byte)0, Priority, replies);
                            break;
                        case BsControlOperation.Reboot:
                            after = Reboot;
                            break;
                    }
                    return true;
                case MeshOpcode.BS_CMD_ACTION_REQUEST:
                    var priority = reader.ReadByte();
                    var actionType = (BsActionType)reader.ReadByte();
                    var level = reader.ReadByte();
                    // A blink counts as an identify and keeps the level; "active" takes the configured active level.
                    if (actionType == BsActionType.OnOffBlinkShort)
                    {
                        IdentifyCount++;
                        return false;
                    }
                    if (actionType == BsActionType.SetLevelActive)
                    {
                        level = (byte)GetValue(MeshOpcode.BS_VENDOR_ID, true, (byte)BsConfigType.LevelActive);
                    }
                    // A scene or schedule level takes the level held in its slot; a device that takes no part (0xF0) stays as it is.
                    else if (level >= (byte)BsLevel.SceneIndexMin && level <= (byte)BsLevel.SceneIndexMax)
                    {
                        level = (byte)GetValue(MeshOpcode.BS_VENDOR_ID, true, (byte)(BsConfigType.SceneLevelMin + level - (byte)BsLevel.SceneIndexMin));
                    }
                    else if (level >= (byte)BsLevel.ScheduleIndexMin && level <= (byte)BsLevel.ScheduleIndexMax)
                    {
                        level = (byte)GetValue(MeshOpcode.BS_VENDOR_ID, true, (byte)(BsConfigType.ScheduleLevelMin + level - (byte)BsLevel.ScheduleIndexMin));
                    }
                    if (level != (byte)BsLevel.Ignore)
                    {
                        SetLevel(level, priority, replies);
                    }
                    return false;
                case MeshOpcode.BS_CMD_PRIORITY_SET:
                    Priority = reader.ReadByte();
                    replies.Add(OnlineStatus());
                    return false;
                case MeshOpcode.BS_CMD_MESHADDR_SET_REQUEST:
                    writer.Write(MeshAddress);
                    MeshAddress = reader.ReadUInt16();
                    writer.Write(MeshAddress);
                    return true;
                case MeshOpcode.BS_CMD_MESHINFO_SET_REQUEST:
                    var informationType = (BsMeshInformationType)reader.ReadByte();
                    var data = reader.ReadBytes(4);
                    writer.Write((byte)informationType);
                    SetMeshInformation(informationType, data);
                    return true;
                case MeshOpcode.BS_CMD_KICKOUT_REQUEST:
                    var erase = reader.ReadByte() == (byte)BsKickoutMode.EraseConfigurations;
                    writer.Write(true);
                    SetCredentials(SimulatedDevice.DefaultMeshName, SimulatedDevice.DefaultMeshPassword, new byte[16]);
                    groups.Clear();
                    MeshAddress = spec.MeshAddress;
                    if (erase)
                    {
                        values.Clear();
                    }
                    after = Device.DropLink;
                    return true;
                case MeshOpcode.BS_CMD_GROUP_CONFIG_REQUEST:
                    var groupOperation = (BsGroupConfigOperation)reader.ReadByte();
                    var group = reader.ReadUInt16();
                    writer.Write((byte)groupOperation);
                    writer.Write(true);
                    if (groupOperation == BsGroupConfigOperation.Clear)
                    {
                        groups.Clear();
                    }
                    else if (groupOperation == BsGroupConfigOperation.Add && !groups.Contains(group))
                    {
                        groups.Add(group);
                    }
                    else if (groupOperation == BsGroupConfigOperation.Delete)
                    {
                        groups.Remove(group);
                    }
                    return true;
                case MeshOpcode.BS_CMD_GROUP_QUERY_REQUEST:
                    var index = reader.ReadByte();
                    writer.Write(index < groups.Count ? groups[index] : BsGroupQueryResponseCommand.InvalidGroupAddress);
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Mesh information arrives in 4-byte pieces (name, password, key, address, group) and takes effect on Apply.
        /// </summary>
        private void SetMeshInformation(BsMeshInformationType informationType, byte[] data)
        {
            if (informationType <= BsMeshInformationType.Ltk12)
            {
                data.CopyTo(pendingCredentials, (int)informationType * 4);
            }
            else if (informationType == BsMeshInformationType.MeshAddress)
            {
                pendingAddress = BitConverter.ToUInt16(data, 0);
            }
            else if (informationType == BsMeshInformationType.GroupAddress)
            {
                pendingGroup = BitConverter.ToUInt16(data, 0);
            }
            else if (informationType == BsMeshInformationType.Clear)
            {
                Array.Clear(pendingCredentials, 0, pendingCredentials.Length);
                pendingAddress = null;
                pendingGroup = null;
            }
            else if (informationType == BsMeshInformationType.Apply)
            {
                SetCredentials(SimulatedDevice.GetString(pendingCredentials.Take(16).ToArray()),
                    SimulatedDevice.GetString(pendingCredentials.Skip(16).Take(16).ToArray()),
                    pendingCredentials.Skip(32).ToArray());
                MeshAddress = pendingAddress ?? MeshAddress;
                if (pendingGroup > 0 && !groups.Contains(pendingGroup.Value))
                {
                    groups.Add(pendingGroup.Value);
                }
            }
        }

        private void SetLevel(byte level, byte priority, List<SimulatedReply> replies)
        {
            RecordHistory();
            Level = level;
            Priority = priority;
            replies.Add(OnlineStatus());
        }

        /// <summary>
        /// The unsolicited 0xDC status: one slot [address, sequence, level, priority], the second slot empty.
        /// </summary>
        private SimulatedReply OnlineStatus()
        {
            return new SimulatedReply
            {
                Source = MeshAddress,
                Opcode = MeshOpcode.LGT_CMD_DEVICE_ONLINE_STATUS,
                VendorId = MeshOpcode.LGT_VENDOR_ID,
                Parameters = new byte[] { (byte)MeshAddress, statusSequence++, Level, Priority, 0, 0, 0, 0 }
            };
        }

        internal void Reboot()
        {
            Device.DropLink();
            IsOnline = false;
            // A reboot here only drops the link and takes the node offline for a fixed 1.5
            // seconds. Level, priority, groups, stored values and credentials stay as they were.
            System.Threading.Tasks.Task.Delay(1500).ContinueWith(_ => IsOnline = true);
        }

        /// <summary>
        /// Adds one history record of the current level for every whole minute passed since the last one.
        /// </summary>
        private void RecordHistory()
        {
            for (; historyEnd.AddMinutes(1) <= DateTime.Now; historyEnd = historyEnd.AddMinutes(1))
            {
                history.Add(Level);
            }
        }

        private bool HandleStatistics(byte opcode, BinaryReader reader, BinaryWriter writer)
        {
            if (opcode == MeshOpcode.ST_CMD_RESET)
            {
                RecordHistory();
                history.Clear();
                return false;
            }
            writer.Write(reader.ReadByte());
            if (opcode == MeshOpcode.ST_CMD_SNAPSHOT_REQUEST)
            {
                RecordHistory();
                // Snapshot 0xFFFF: the device holds no records.
                var snapshot = history.Count == 0 ? StSnapshotResponseCommand.Invalid : ++lastSnapshot;
                snapshots[snapshot] = Enumerable.Reverse(history).ToList();
                writer.Write(snapshot);
                return true;
            }
            if (!snapshots.TryGetValue(reader.ReadUInt16(), out var records))
            {
                return false;
            }
            switch (opcode)
            {
                case MeshOpcode.ST_CMD_COUNT_REQUEST:
                    writer.Write((ushort)records.Count);
                    return true;
                case MeshOpcode.ST_CMD_GET_REQUEST:
                    // Record: level, three reserved bytes, energy in mWh for the minute at 10 W full load.
                    var level = records.ElementAtOrDefault(reader.ReadUInt16());
                    writer.Write(new byte[] { level, 0, 0, 0 });
                    // Energy assumes a fixed 10 W at full load, in integer steps. Level 100 gives
                    // 100 × 10000 / 100 / 60 = 166 mWh; level 50 gives 83.
                    writer.Write((uint)(level * 10000 / 100 / 60));
                    return true;
                case MeshOpcode.ST_CMD_COMPUTE_REQUEST:
                    // Average, minimum, maximum and duty (percent of minutes on) of the range, one byte each.
                    var range = records.Skip(reader.ReadUInt16()).Take(reader.ReadUInt16()).ToList();
                    if (range.Count == 0)
                    {
                        writer.Write(0);
                        return true;
                    }
                    writer.Write((byte)range.Average(x => x));
                    writer.Write(range.Min());
                    writer.Write(range.Max());
                    writer.Write((byte)(range.Count(x => x > 0) * 100 / range.Count));
                    return true;
            }
            return false;
        }
    }
}
