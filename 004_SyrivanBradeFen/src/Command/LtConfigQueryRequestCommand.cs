/*
 * Builds a config query with the LT opcode and vendor id. The payload is only the ConfigType byte,
 * written to a new array whenever Parameters is read.
 */
using System.IO;

namespace Syrivan.BradeFen.Command
{
    public sealed class LtConfigQueryRequestCommand : MeshCommand
    {
        public LtConfigType ConfigType { get; set; }

        public LtConfigQueryRequestCommand(ushort destinationAddress, LtConfigType configType)
        {
            SourceAddress = 0;
            DestinationAddress = destinationAddress;
            Opcode = MeshOpcode.LT_CMD_CONFIG_QUERY_REQUEST;
            VendorId = MeshOpcode.LT_VENDOR_ID;
            ConfigType = configType;
        }

        public override byte[] Parameters
        {
            get
            {
                MemoryStream ms = new MemoryStream();
                BinaryWriter writer = new BinaryWriter(ms);
                // For example, ConfigType 2 yields the single byte 02.
                writer.Write((byte)ConfigType);
                return ms.ToArray();
            }
        }
    }
}
