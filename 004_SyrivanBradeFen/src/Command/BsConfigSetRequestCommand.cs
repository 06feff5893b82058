/*
 * Builds a request that writes one configuration value on the device at the destination address,
 * with a flag carried in the payload after the type and value.
 */
using System.IO;

namespace Syrivan.BradeFen.Command
{
    public sealed class BsConfigSetRequestCommand : MeshCommand
    {
        public BsConfigType ConfigType { get; set; }
        public uint ConfigValue { get; set; }
        public bool Response { get; set; }

        public BsConfigSetRequestCommand(ushort destinationAddress, BsConfigType configType, uint configValue, bool response)
        {
            SourceAddress = 0;
            DestinationAddress = destinationAddress;
            Opcode = MeshOpcode.BS_CMD_CONFIG_SET_REQUEST;
            VendorId = MeshOpcode.BS_VENDOR_ID;
            ConfigType = configType;
            ConfigValue = configValue;
            Response = response;
        }

        /// <summary>
        /// Payload is 6 bytes: type byte, ConfigValue as 4 little-endian bytes (500 becomes F4 01
        /// 00 00), then Response as 0 or 1.
        /// </summary>
        public override byte[] Parameters
        {
            get
            {
                var memoryStream = new MemoryStream();
                var writer = new BinaryWriter(memoryStream);
                writer.Write((byte)ConfigType);
                writer.Write(ConfigValue);
                writer.Write(Response);
                return memoryStream.ToArray();
            }
        }
    }
}
