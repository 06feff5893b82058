/*
 * Builds a config query with the LS opcode and vendor id. Its payload is just ConfigType, cast to
 * a byte and written into a fresh array on every read of Parameters.
 */
using System.IO;

namespace Syrivan.BradeFen.Command
{
    public sealed class LsConfigQueryRequestCommand : MeshCommand
    {
        public LsConfigType ConfigType { get; set; }

        public LsConfigQueryRequestCommand(ushort destinationAddress, LsConfigType configType)
        {
            SourceAddress = 0;
            DestinationAddress = destinationAddress;
            Opcode = MeshOpcode.LS_CMD_CONFIG_QUERY_REQUEST;
            VendorId = MeshOpcode.LS_VENDOR_ID;
            ConfigType = configType;
        }

        public override byte[] Parameters
        {
            get
            {
                MemoryStream ms = new MemoryStream();
                BinaryWriter writer = new BinaryWriter(ms);
                // For example, ConfigType 1 yields the single byte 01.
                writer.Write((byte)ConfigType);
                return ms.ToArray();
            }
        }
    }
}
