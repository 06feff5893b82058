/*
 * Builds a device status request whose only payload is a hop limit; unlike the other requests it
 * uses the LGT opcode and vendor id from MeshOpcode.
 */
using System.IO;

namespace Syrivan.BradeFen.Command
{
    public sealed class DeviceStatusRequestCommand : MeshCommand
    {
        public byte MaxHopCount { get; set; }

        public DeviceStatusRequestCommand(ushort destinationAddress, byte maxHopCount)
        {
            SourceAddress = 0;
            DestinationAddress = destinationAddress;
            Opcode = MeshOpcode.LGT_CMD_DEVICE_STATUS_REQUEST;
            VendorId = MeshOpcode.LGT_VENDOR_ID;
            MaxHopCount = maxHopCount;
        }

        /// <summary>
        /// Serializes to exactly one byte, MaxHopCount, passed through unchanged for any value 0 to
        /// 255.
        /// </summary>
        public override byte[] Parameters
        {
            get
            {
                var memoryStream = new MemoryStream();
                var writer = new BinaryWriter(memoryStream);
                writer.Write(MaxHopCount);
                return memoryStream.ToArray();
            }
        }
    }
}
