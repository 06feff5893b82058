/*
 * Builds a config-validate request with the LS header constants: ConfigType and a candidate
 * ConfigValue, serialized as five bytes, the set layout without its Response byte.
 */
using System.IO;
using System.Linq;

namespace Syrivan.BradeFen.Command
{
    public sealed class LsConfigValidateRequestCommand : MeshCommand
    {
        public LsConfigType ConfigType { get; set; }
        public uint ConfigValue { get; set; }

        public LsConfigValidateRequestCommand(ushort destinationAddress, LsConfigType configType, uint configValue)
        {
            // Source address 0 and the LS opcode and vendor id are fixed; only the destination,
            // type and value vary.
            SourceAddress = 0;
            DestinationAddress = destinationAddress;
            Opcode = MeshOpcode.LS_CMD_CONFIG_VALIDATE_REQUEST;
            VendorId = MeshOpcode.LS_VENDOR_ID;
            ConfigType = configType;
            ConfigValue = configValue;

        }

        public override byte[] Parameters
        {
            get
            {
                MemoryStream ms = new MemoryStream();
                BinaryWriter writer = new BinaryWriter(ms);
                // For example, type 6 and value 0x00FF00FF give 06 FF 00 FF 00.
                writer.Write((byte)ConfigType);
                writer.Write(ConfigValue);
                return ms.ToArray();
            }
        }
    }
}
