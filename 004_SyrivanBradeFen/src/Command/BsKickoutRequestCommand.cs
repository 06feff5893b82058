/*
 * Builds an outgoing kickout request. The constructor fills the header fields and the payload, and
 * Parameters serializes DeviceId and Mode into a fresh array each time it is read.
 */
using System.IO;

namespace Syrivan.BradeFen.Command
{
    public sealed class BsKickoutRequestCommand : MeshCommand
    {
        public uint DeviceId { get; set; }
        public BsKickoutMode Mode { get; set; }

        public BsKickoutRequestCommand(ushort destinationAddress, uint deviceId, BsKickoutMode mode)
        {
            SourceAddress = 0;
            DestinationAddress = destinationAddress;
            Opcode = MeshOpcode.BS_CMD_KICKOUT_REQUEST;
            VendorId = MeshOpcode.BS_VENDOR_ID;
            DeviceId = deviceId;
            Mode = mode;
        }

        public override byte[] Parameters
        {
            get
            {
                MemoryStream ms = new MemoryStream();
                BinaryWriter writer = new BinaryWriter(ms);
                // Five bytes in all: DeviceId as four little-endian bytes, so 0x01020304 gives 04
                // 03 02 01, then Mode as one byte.
                writer.Write(DeviceId);
                writer.Write((byte)Mode);
                return ms.ToArray();
            }
        }
    }
}
