/*
 * Builds a config-set request that carries a type, a value and a Response flag, with the header
 * taken from the DL constants. Parameters writes the three in that order as six bytes, in a new
 * array on every read.
 */
using System.IO;

namespace Syrivan.BradeFen.Command
{
    public sealed class DlConfigSetRequestCommand : MeshCommand
    {
        public DlConfigType ConfigType { get; set; }
        public uint ConfigValue { get; set; }
        public bool Response { get; set; }

        public DlConfigSetRequestCommand(ushort destinationAddress, DlConfigType configType, uint configValue, bool response)
        {
            SourceAddress = 0;
            DestinationAddress = destinationAddress;
            Opcode = MeshOpcode.DL_CMD_CONFIG_SET_REQUEST;
            VendorId = MeshOpcode.DL_VENDOR_ID;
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
                // Type 1, value 1000 and Response true give 01 E8 03 00 00 01; the flag is written
                // as one byte, 1 for true and 0 for false.
                writer.Write((byte)ConfigType);
                writer.Write(ConfigValue);
                writer.Write(Response);
                return ms.ToArray();
            }
        }
    }
}
