/*
 * Parses a ten-byte device status reply into level, action priority and type, three reserved
 * bytes, a time value and a hop count.
 */
using System;
using System.IO;

namespace Syrivan.BradeFen.Command
{
    public sealed class DeviceStatusResponseCommand : MeshCommand
    {
        public byte Level { get; set; }
        public BsActionPriority ActionPriority { get; set; }
        public BsActionType ActionType { get; set; }
        public byte Reserved1 { get; set; }
        public byte Reserved2 { get; set; }
        public byte Reserved3 { get; set; }
        public byte TimeToCost { get; set; }
        public byte HopCount { get; set; }

        public DeviceStatusResponseCommand(byte[] byteArray) : base(byteArray)
        {
        }

        public override byte[] Parameters => throw new NotSupportedException();

        /// <summary>
        /// Fields are read strictly in wire order; a reply shorter than ten bytes makes
        /// BinaryReader throw EndOfStreamException.
        /// </summary>
        protected override BinaryReader ParseParameters(BinaryReader reader)
        {
            Level = reader.ReadByte();
            ActionPriority = (BsActionPriority)reader.ReadByte();
            ActionType = (BsActionType)reader.ReadByte();
            Reserved1 = reader.ReadByte();
            Reserved2 = reader.ReadByte();
            Reserved3 = reader.ReadByte();
            // Consumes two bytes so that TimeToCost is read from offset 8 and HopCount from offset
            // 9; dropping this read would shift both fields.
            var reserved = reader.ReadBytes(2);
            TimeToCost = reader.ReadByte();
            HopCount = reader.ReadByte();
            return reader;
        }
    }
}
