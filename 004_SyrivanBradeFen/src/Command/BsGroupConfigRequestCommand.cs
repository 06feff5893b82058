/*
 * Builds a request that applies a group operation with a group address to the device at the
 * destination address, using source address 0 and the vendor opcode.
 */
using System.IO;

namespace Syrivan.BradeFen.Command
{
    public sealed class BsGroupConfigRequestCommand : MeshCommand
    {
        public BsGroupConfigOperation Operation { get; set; }
        public ushort GroupAddress { get; set; }

        public BsGroupConfigRequestCommand(ushort destinationAddress, BsGroupConfigOperation operation, ushort groupAddress)
        {
            SourceAddress = 0;
            DestinationAddress = destinationAddress;
            Opcode = MeshOpcode.BS_CMD_GROUP_CONFIG_REQUEST;
            VendorId = MeshOpcode.BS_VENDOR_ID;
            Operation = operation;
            GroupAddress = groupAddress;
        }

        /// <summary>
        /// Payload is 3 bytes: operation byte, then GroupAddress as two little-endian bytes, so
        /// 0xC001 is written as 01 C0.
        /// </summary>
        public override byte[] Parameters
        {
            get
            {
                var memoryStream = new MemoryStream();
                var writer = new BinaryWriter(memoryStream);
                writer.Write((byte)Operation);
                writer.Write(GroupAddress);
                return memoryStream.ToArray();
            }
        }
    }
}
