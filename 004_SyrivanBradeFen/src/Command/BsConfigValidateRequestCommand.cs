/*
 * Builds a validate request carrying a configuration type and value for the device at the
 * destination address, with source address 0 and the vendor opcode.
 */
using System.IO;

namespace Syrivan.BradeFen.Command
{
    public sealed class BsConfigValidateRequestCommand : MeshCommand
    {
        public BsConfigType ConfigType { get; set; }
        public uint ConfigValue { get; set; }

        public BsConfigValidateRequestCommand(ushort destinationAddress, BsConfigType configType, uint configValue)
        {
            SourceAddress = 0;
            DestinationAddress = destinationAddress;
            Opcode = MeshOpcode.BS_CMD_CONFIG_VALIDATE_REQUEST;
            VendorId = MeshOpcode.BS_VENDOR_ID;
            ConfigType = configType;
            ConfigValue = configValue;
        }

        /// <summary>
        /// Payload is 5 bytes: the type byte followed by ConfigValue as a little-endian uint32;
        /// unlike the set request there is no trailing flag byte.
        /// </summary>
        public override byte[] Parameters
        {
            get
            {
                var memoryStream = new MemoryStream();
                var writer = new BinaryWriter(memoryStream);
                writer.Write((byte)ConfigType);
                writer.Write(ConfigValue);
                return memoryStream.ToArray();
            }
        }
    }
}
