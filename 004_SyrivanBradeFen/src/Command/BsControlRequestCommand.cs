/*
 * Builds a control request that names a 32-bit device id and an operation, addressed to a mesh
 * destination address, with source address 0.
 */
using System.IO;

namespace Syrivan.BradeFen.Command
{
    /// <summary>
    /// Send a control command to a device.
    /// </summary>
    public sealed class BsControlRequestCommand : MeshCommand
    {
        public uint DeviceId { get; set; }
        public BsControlOperation Operation { get; set; }

        public BsControlRequestCommand(ushort destinationAddress, uint deviceId, BsControlOperation operation)
        {
            SourceAddress = 0;
            DestinationAddress = destinationAddress;
            Opcode = MeshOpcode.BS_CMD_CONTROL_REQUEST;
            VendorId = MeshOpcode.BS_VENDOR_ID;
            DeviceId = deviceId;
            Operation = operation;
        }

        /// <summary>
        /// Payload is 5 bytes with DeviceId first as 4 little-endian bytes, then the operation
        /// byte, so id 0x01020304 with operation 2 gives 04 03 02 01 02.
        /// </summary>
        public override byte[] Parameters
        {
            get
            {
                var memoryStream = new MemoryStream();
                var writer = new BinaryWriter(memoryStream);
                writer.Write(DeviceId);
                writer.Write((byte)Operation);
                return memoryStream.ToArray();
            }
        }
    }
}
