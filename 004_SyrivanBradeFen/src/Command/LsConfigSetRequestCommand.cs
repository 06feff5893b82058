/*
 * Builds a config-set request with the LS header constants. Parameters serializes ConfigType,
 * ConfigValue and Response in that order, six bytes in a new array per read.
 */
using System.IO;

namespace Syrivan.BradeFen.Command
{
    public sealed class LsConfigSetRequestCommand : MeshCommand
    {
        public LsConfigType ConfigType { get; set; }
        public uint ConfigValue { get; set; }
        public bool Response { get; set; }

        public LsConfigSetRequestCommand(ushort destinationAddress, LsConfigType configType, uint configValue, bool response)
        {
            SourceAddress = 0;
            DestinationAddress = destinationAddress;
            Opcode = MeshOpcode.LS_CMD_CONFIG_SET_REQUEST;
            VendorId = MeshOpcode.LS_VENDOR_ID;
            ConfigType = configType;
            ConfigValue = configValue;
            Response = response;
        }

        public override byte[] Parameters
        {
            get
            {
                MemoryStream ms = new MemoryStream();
                BinaryWriter writer = new BinaryWriter(ms);
                // Type 3, value 1 and Response true give 03 01 00 00 00 01; the flag is one byte,
                // 1 for true and 0 for false.
                writer.Write((byte)ConfigType);
                writer.Write(ConfigValue);
                writer.Write(Response);
                return ms.ToArray();
            }
        }
    }
}
