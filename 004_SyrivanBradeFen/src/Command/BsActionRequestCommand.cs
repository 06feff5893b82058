/*
 * Builds a vendor action request for one destination address and turns its fields into an 8-byte
 * parameter block; the source address is fixed at 0 and the opcode and vendor id come from
 * MeshOpcode.
 */
using System;
using System.IO;

namespace Syrivan.BradeFen.Command
{
    /// <summary>
    /// Send a mesh control command to a device.
    /// </summary>
    public sealed class BsActionRequestCommand : MeshCommand
    {
        public BsActionPriority Priority { get; set; }
        public BsActionType Type { get; set; }
        public byte Param { get; set; }
        public uint Time { get; set; }
        public bool Response { get; set; }

        public BsActionRequestCommand(ushort destinationAddress, BsActionPriority priority, BsActionType type, byte param, uint time, bool response)
        {
            SourceAddress = 0;
            DestinationAddress = destinationAddress;
            Opcode = MeshOpcode.BS_CMD_ACTION_REQUEST;
            VendorId = MeshOpcode.BS_VENDOR_ID;
            Priority = priority;
            Type = type;
            Param = param;
            Time = time;
            Response = response;
        }

        /// <summary>
        /// Layout: priority byte, type byte, Param byte, Time as 4 little-endian bytes, then
        /// Response as one byte 0 or 1, so 1 + 1 + 1 + 4 + 1 = 8 bytes.
        /// </summary>
        public override byte[] Parameters
        {
            get
            {
                var memoryStream = new MemoryStream();
                var writer = new BinaryWriter(memoryStream);
                writer.Write((byte)Priority);
                writer.Write((byte)Type);
                writer.Write(Param);
                writer.Write(Time);
                writer.Write(Response);
                return memoryStream.ToArray();
            }
        }
    }
}
