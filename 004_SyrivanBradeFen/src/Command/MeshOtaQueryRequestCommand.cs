/*
 * Builds the OTA query sent to one node: the constructor fills the header with the LGT opcode and
 * vendor id, and Parameters emits a two-byte payload.
 */
using System.IO;

namespace Syrivan.BradeFen.Command
{
    public sealed class MeshOtaQueryRequestCommand : MeshCommand
    {
        /// <summary>
        /// 查询类型
        /// </summary>
        public MeshOtaQueryType QueryType { get; set; }

        public MeshOtaQueryRequestCommand(ushort destinationAddress, MeshOtaQueryType queryType)
        {
            SourceAddress = 0;
            DestinationAddress = destinationAddress;
            Opcode = MeshOpcode.LGT_CMD_MESH_OTA_READ;
            VendorId = MeshOpcode.LGT_VENDOR_ID;
            QueryType = queryType;
        }

        public override byte[] Parameters
        {
            get
            {
                var stream = new MemoryStream();
                var writer = new BinaryWriter(stream);

                // A fixed 0x20 byte always comes before the query type, so the payload is exactly
                // two bytes.
                writer.Write((byte)0x20);
                writer.Write((byte)QueryType);

                return stream.ToArray();
            }
        }
    }
}
