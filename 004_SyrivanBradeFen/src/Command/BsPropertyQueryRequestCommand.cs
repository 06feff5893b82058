/*
 * Builds a property query aimed at one device: DeviceId picks the target and PropertyType names
 * the property. The Parameters getter packs both into a new array each time it is read.
 */
using System.IO;

namespace Syrivan.BradeFen.Command
{
    public sealed class BsPropertyQueryRequestCommand : MeshCommand
    {
        public uint DeviceId { get; set; }
        public BsPropertyType PropertyType { get; set; }

        public BsPropertyQueryRequestCommand(ushort destinationAddress, uint deviceId, BsPropertyType propertyType)
        {
            SourceAddress = 0;
            DestinationAddress = destinationAddress;
            Opcode = MeshOpcode.BS_CMD_PROPERTY_QUERY_REQUEST;
            VendorId = MeshOpcode.BS_VENDOR_ID;
            DeviceId = deviceId;
            PropertyType = propertyType;
        }

        public override byte[] Parameters
        {
            get
            {
                MemoryStream ms = new MemoryStream();
                BinaryWriter writer = new BinaryWriter(ms);
                // Five bytes: DeviceId 0x0000000A with type 3 gives 0A 00 00 00 03.
                writer.Write(DeviceId);
                writer.Write((byte)PropertyType);
                return ms.ToArray();
            }
        }
    }
}
