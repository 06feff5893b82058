/*
 * Builds a property query under the LS opcode and vendor id. With no device field, the payload is
 * the single PropertyType byte, rebuilt on each read of Parameters.
 */
using System.IO;

namespace Syrivan.BradeFen.Command
{
    public sealed class LsPropertyQueryRequestCommand : MeshCommand
    {
        public LsPropertyType PropertyType { get; set; }

        public LsPropertyQueryRequestCommand(ushort destinationAddress, LsPropertyType propertyType)
        {
            SourceAddress = 0;
            DestinationAddress = destinationAddress;
            Opcode = MeshOpcode.LS_CMD_PROPERTY_QUERY_REQUEST;
            VendorId = MeshOpcode.LS_VENDOR_ID;
            PropertyType = propertyType;
        }
        public override byte[] Parameters
        {
            get
            {
                MemoryStream ms = new MemoryStream();
                BinaryWriter writer = new BinaryWriter(ms);
                // In an unchecked context, an enum value above 255 keeps only its low byte here.
                writer.Write((byte)PropertyType);
                return ms.ToArray();
            }
        }
    }
}
