/*
 * Builds a ping request that carries a DeviceId, a caller-chosen Seed and an operation; Parameters
 * serializes all three on each read. The class is not sealed, so other classes can derive from it.
 */
using System.IO;

namespace Syrivan.BradeFen.Command
{
    public class BsPingRequestCommand : MeshCommand
    {
        public uint DeviceId { get; set; }
        public uint Seed { get; set; }
        public BsPingOperation Operation { get; set; }

        public BsPingRequestCommand(ushort destinationAddress, uint deviceId, uint seed, BsPingOperation operation)
        {
            SourceAddress = 0;
            DestinationAddress = destinationAddress;
            Opcode = MeshOpcode.BS_CMD_PING_REQUEST;
            VendorId = MeshOpcode.BS_VENDOR_ID;
            DeviceId = deviceId;
            Seed = seed;
            Operation = operation;
        }

        public override byte[] Parameters
        {
            get
            {
                MemoryStream ms = new MemoryStream();
                BinaryWriter writer = new BinaryWriter(ms);
                // Ten bytes: DeviceId and Seed as four little-endian bytes each, then Operation
                // cast to two bytes.
                writer.Write(DeviceId);
                writer.Write(Seed);
                writer.Write((ushort)Operation);
                return ms.ToArray();
            }
        }
    }
}
