/*
 * Parses an eight-byte address-set response: DeviceId (4 bytes), then the old and the new mesh
 * address (2 bytes each), read in that fixed order.
 */
using System.IO;

namespace Syrivan.BradeFen.Command
{
    public sealed class BsMeshAddressSetResponseCommand : MeshCommand
    {
        public uint DeviceId { get; set; }
        public ushort OldMeshAddress { get; set; }
        public ushort NewMeshAddress { get; set; }

        public BsMeshAddressSetResponseCommand(byte[] byteArray) : base(byteArray)
        {
        }
        protected override BinaryReader ParseParameters(BinaryReader reader)
        {
            // If fewer bytes remain than these fields need, the reader throws
            // EndOfStreamException.
            DeviceId = reader.ReadUInt32();
            OldMeshAddress = reader.ReadUInt16();
            NewMeshAddress = reader.ReadUInt16();

            return reader;
        }
    }
}
