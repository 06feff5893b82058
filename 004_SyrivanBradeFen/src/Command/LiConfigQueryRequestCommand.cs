/*
 * Builds a config query under the LI opcode and vendor id. The payload is only the ConfigType
 * byte, written into a new array each time Parameters is read.
 */
using System.IO;

namespace Syrivan.BradeFen.Command
{
    public sealed class LiConfigQueryRequestCommand : MeshCommand
    {
        public LiConfigType ConfigType { get; set; }

        public LiConfigQueryRequestCommand(ushort destinationAddress, LiConfigType configType)
        {
            SourceAddress = 0;
            DestinationAddress = destinationAddress;
            Opcode = MeshOpcode.LI_CMD_CONFIG_QUERY_REQUEST;
            VendorId = MeshOpcode.LI_VENDOR_ID;
            ConfigType = configType;
        }

        public override byte[] Parameters
        {
            get
            {
                MemoryStream ms = new MemoryStream();
                BinaryWriter writer = new BinaryWriter(ms);
                // For example, ConfigType 9 yields the one-byte payload 09.
                writer.Write((byte)ConfigType);
                return ms.ToArray();
            }
        }
    }
}
