/*
 * Builds a property-set request that, unlike the query, has no DeviceId. Parameters builds a new
 * array on every read: the type byte, then the four-byte little-endian value.
 */
using System.IO;

namespace Syrivan.BradeFen.Command
{
    public sealed class BsPropertySetRequestCommand : MeshCommand
    {
        public BsPropertyType PropertyType { get; set; }
        public uint PropertyValue { get; set; }

        public BsPropertySetRequestCommand(ushort destinationAddress, BsPropertyType propertyType, uint propertyValue)
        {
            SourceAddress = 0;
            DestinationAddress = destinationAddress;
            Opcode = MeshOpcode.BS_CMD_PROPERTY_SET_REQUEST;
            VendorId = MeshOpcode.BS_VENDOR_ID;
            PropertyType = propertyType;
            PropertyValue = propertyValue;
        }

        public override byte[] Parameters
        {
            get
            {
                MemoryStream ms = new MemoryStream();
                BinaryWriter writer = new BinaryWriter(ms);
                // Five bytes: type 2 with value 300 (0x12C) serializes as 02 2C 01 00 00.
                writer.Write((byte)PropertyType);
                writer.Write(PropertyValue);
                return ms.ToArray();
            }
        }
    }
}
