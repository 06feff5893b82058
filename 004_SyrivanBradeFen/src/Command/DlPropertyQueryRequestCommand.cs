/*
 * Builds a property query under the DL vendor id. With no DeviceId field, the payload is the
 * single PropertyType byte, produced afresh on every read of Parameters.
 */
using System.IO;

namespace Syrivan.BradeFen.Command
{
    public sealed class DlPropertyQueryRequestCommand : MeshCommand
    {
        public DlPropertyType PropertyType { get; set; }

        public DlPropertyQueryRequestCommand(ushort destinationAddress, DlPropertyType propertyType)
        {
            SourceAddress = 0;
            DestinationAddress = destinationAddress;
            Opcode = MeshOpcode.DL_CMD_PROPERTY_QUERY_REQUEST;
            VendorId = MeshOpcode.DL_VENDOR_ID;
            PropertyType = propertyType;
        }
        public override byte[] Parameters
        {
            get
            {
                MemoryStream ms = new MemoryStream();
                BinaryWriter writer = new BinaryWriter(ms);
                // In an unchecked context, enum values above 255 lose their high bits in this
                // cast.
                writer.Write((byte)PropertyType);
                return ms.ToArray();
            }
        }
    }
}
