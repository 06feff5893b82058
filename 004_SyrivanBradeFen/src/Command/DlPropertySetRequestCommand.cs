/*
 * Builds a property-set request for the DL vendor id whose five-byte payload is the type byte
 * followed by the value. The constructor fills the header fields, and Parameters serializes them
 * again on each read.
 */
using System.IO;

namespace Syrivan.BradeFen.Command
{
    public sealed class DlPropertySetRequestCommand : MeshCommand
    {
        public DlPropertyType PropertyType { get; set; }
        public uint PropertyValue { get; set; }

        public DlPropertySetRequestCommand(ushort destinationAddress, DlPropertyType propertyType, uint propertyValue)
        {
            SourceAddress = 0;
            DestinationAddress = destinationAddress;
            Opcode = MeshOpcode.DL_CMD_PROPERTY_SET_REQUEST;
            VendorId = MeshOpcode.DL_VENDOR_ID;
            PropertyType = propertyType;
            PropertyValue = propertyValue;
        }
        public override byte[] Parameters
        {
            get
            {
                MemoryStream ms = new MemoryStream();
                BinaryWriter writer = new BinaryWriter(ms);
                // For example, type 7 and value 65536 become 07 00 00 01 00.
                writer.Write((byte)PropertyType);
                writer.Write(PropertyValue);
                return ms.ToArray();
            }
        }
    }
}
