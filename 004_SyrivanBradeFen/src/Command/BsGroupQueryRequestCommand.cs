/*
 * Builds a group query request for one index at the destination address, with the index as its
 * whole one-byte payload.
 */
using System;
using System.IO;

namespace Syrivan.BradeFen.Command
{
    public sealed class BsGroupQueryRequestCommand : MeshCommand
    {
        /// <summary>
        /// Equals byte.MaxValue, the top of Index's range; nothing in this class compares Index
        /// against it.
        /// </summary>
        public const byte MaxSupportedGroupCountIndex = 255;

        public byte Index { get; set; }

        public BsGroupQueryRequestCommand(ushort destinationAddress, byte index)
        {
            SourceAddress = 0;
            DestinationAddress = destinationAddress;
            Opcode = MeshOpcode.BS_CMD_GROUP_QUERY_REQUEST;
            VendorId = MeshOpcode.BS_VENDOR_ID;
            Index = index;
        }

        public override byte[] Parameters
        {
            get
            {
                var memoryStream = new MemoryStream();
                var writer = new BinaryWriter(memoryStream);
                writer.Write(Index);
                return memoryStream.ToArray();
            }
        }
    }
}
