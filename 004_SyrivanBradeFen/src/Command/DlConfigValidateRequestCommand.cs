/*
 * Builds a config-validate request that carries a type and a candidate value. Its layout is the
 * set request's without the trailing Response byte, five bytes in all. The constructor fills the
 * header from the DL opcode and vendor constants.
 */
using System.IO;

namespace Syrivan.BradeFen.Command
{
    public sealed class DlConfigValidateRequestCommand : MeshCommand
    {
        public DlConfigType ConfigType { get; set; }
        public uint ConfigValue { get; set; }

        public DlConfigValidateRequestCommand(ushort destinationAddress, DlConfigType configType, uint configValue)
        {
            SourceAddress = 0;
            DestinationAddress = destinationAddress;
            Opcode = MeshOpcode.DL_CMD_CONFIG_VALIDATE_REQUEST;
            VendorId = MeshOpcode.DL_VENDOR_ID;
            ConfigType = configType;
            ConfigValue = configValue;

        }

        public override byte[] Parameters
        {
            get
            {
                MemoryStream ms = new MemoryStream();
                BinaryWriter writer = new BinaryWriter(ms);
                // The type goes first as one byte, then ConfigValue little-endian, so 0xFF becomes
                // FF 00 00 00.
                writer.Write((byte)ConfigType);
                writer.Write(ConfigValue);
                return ms.ToArray();
            }
        }
    }
}
