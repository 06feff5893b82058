/*
 * Parses an eight-byte scan response: DeviceId (4 bytes), ProfileId (2), HopCount (1) and an
 * on/off byte, where any nonzero byte sets IsOn.
 */
using System.IO;

namespace Syrivan.BradeFen.Command
{
    public sealed class BsScanResponseCommand : MeshCommand
    {
        public uint DeviceId { get; set; }
        public ushort ProfileId { get; set; }
        public byte HopCount { get; set; }
        public bool IsOn { get; set; }

        public BsScanResponseCommand(byte[] byteArray) : base(byteArray)
        {
        }
        protected override BinaryReader ParseParameters(BinaryReader reader)
        {
            // The read order must match the wire layout, because any swap shifts every later
            // field.
            DeviceId = reader.ReadUInt32();
            ProfileId = reader.ReadUInt16();
            HopCount = reader.ReadByte();
            IsOn = reader.ReadBoolean();

            return reader;
        }
    }
}
