/*
 * Builds a request naming one configuration type to read from the device at the given destination
 * address, with source address 0 and the vendor opcode and id from MeshOpcode.
 */
using System.IO;

namespace Syrivan.BradeFen.Command
{
    /// <summary>
    /// Query a device configuration.
    /// </summary>
    public sealed class BsConfigQueryRequestCommand : MeshCommand
    {
        public BsConfigType ConfigType { get; set; }

        public BsConfigQueryRequestCommand(ushort destinationAddress, BsConfigType configType)
        {
            SourceAddress = 0;
            DestinationAddress = destinationAddress;
            Opcode = MeshOpcode.BS_CMD_CONFIG_QUERY_REQUEST;
            VendorId = MeshOpcode.BS_VENDOR_ID;
            ConfigType = configType;
        }

        /// <summary>
        /// The payload is a single byte, the ConfigType value cast to byte.
        /// </summary>
        public override byte[] Parameters
        {
            get
            {
                var memoryStream = new MemoryStream();
                var writer = new BinaryWriter(memoryStream);
                writer.Write((byte)ConfigType);
                return memoryStream.ToArray();
            }
        }
    }
}
