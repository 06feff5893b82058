/*
 * Builds a request that assigns a new mesh address to a device. The constructor sets the header
 * and payload, and Parameters serializes them into a new array on each read.
 */
using System.IO;

namespace Syrivan.BradeFen.Command
{
    public sealed class BsMeshAddressSetRequestCommand : MeshCommand
    {
        public uint DeviceId { get; set; }
        public ushort NewMeshAddress { get; set; }

        public BsMeshAddressSetRequestCommand(ushort destinationAddress, uint deviceId, ushort newMeshAddress)
        {
            SourceAddress = 0;
            DestinationAddress = destinationAddress;
            Opcode = MeshOpcode.BS_CMD_MESHADDR_SET_REQUEST;
            VendorId = MeshOpcode.BS_VENDOR_ID;
            DeviceId = deviceId;
            NewMeshAddress = newMeshAddress;
        }

        public override byte[] Parameters
        {
            get
            {
                MemoryStream ms = new MemoryStream();
                BinaryWriter writer = new BinaryWriter(ms);
                // Six bytes: four for DeviceId, then NewMeshAddress as two little-endian bytes, so
                // 0x0102 becomes 02 01.
                writer.Write(DeviceId);
                writer.Write(NewMeshAddress);
                return ms.ToArray();
            }
        }
    }
}
