/*
 * Parses a status notice that reports two devices back to back, each as four single-byte fields
 * read by one shared helper into a nested DeviceInformation object.
 */
using System;
using System.IO;

namespace Syrivan.BradeFen.Command
{
    public sealed class DeviceOnlineStatusCommand : MeshCommand
    {
        /// <summary>
        /// Both entries exist before parsing, since ReadDeviceInformation writes into the object it
        /// is given instead of returning one.
        /// </summary>
        public DeviceInformation Device1 { get; set; } = new DeviceInformation();
        public DeviceInformation Device2 { get; set; } = new DeviceInformation();

        public DeviceOnlineStatusCommand(byte[] byteArray) : base(byteArray)
        {
        }

        public override byte[] Parameters => throw new NotSupportedException();

        /// <summary>
        /// Reads 8 bytes: bytes 0 to 3 describe Device1 and bytes 4 to 7 Device2, each in the order
        /// address, sequence number, level, priority.
        /// </summary>
        protected override BinaryReader ParseParameters(BinaryReader reader)
        {
            ReadDeviceInformation(reader, Device1);
            ReadDeviceInformation(reader, Device2);
            return reader;
        }

        private void ReadDeviceInformation(BinaryReader reader, DeviceInformation deviceInfo)
        {
            deviceInfo.Address = reader.ReadByte();
            deviceInfo.SequenceNumber = reader.ReadByte();
            deviceInfo.Level = reader.ReadByte();
            deviceInfo.ActionPriority = (BsActionPriority)reader.ReadByte();
        }

        public class DeviceInformation
        {
            public byte Address { get; set; }
            public byte SequenceNumber { get; set; }
            public byte Level { get; set; }
            public BsActionPriority ActionPriority { get; set; }
        }
    }
}
