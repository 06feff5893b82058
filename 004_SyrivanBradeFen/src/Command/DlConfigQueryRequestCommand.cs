/*
 * Builds a config query under the DL opcode and vendor id. The payload is just the ConfigType
 * byte, written into a fresh array each time Parameters is read.
 */
using System.IO;

namespace Syrivan.BradeFen.Command
{

    public sealed class DlConfigQueryRequestCommand : MeshCommand
    {
        public DlConfigType ConfigType { get; set; }

        public DlConfigQueryRequestCommand(ushort destinationAddress, DlConfigType configType)
        {
            SourceAddress = 0;
            DestinationAddress = destinationAddress;
            Opcode = MeshOpcode.DL_CMD_CONFIG_QUERY_REQUEST;
            VendorId = MeshOpcode.DL_VENDOR_ID;
            ConfigType = configType;
        }

        public override byte[] Parameters
        {
            get
            {
                MemoryStream ms = new MemoryStream();
                BinaryWriter writer = new BinaryWriter(ms);
                // For example, a ConfigType of 5 yields the single byte 05.
                writer.Write((byte)ConfigType);
                return ms.ToArray();
            }
        }
    }
}
