/*
 * Parses a five-byte property-query response: one PropertyType byte, then a four-byte
 * little-endian PropertyValue. A short buffer makes the reader throw EndOfStreamException.
 */
using System.IO;

namespace Syrivan.BradeFen.Command
{
    public sealed class DlPropertyQueryResponseCommand : MeshCommand
    {
        public DlPropertyType PropertyType { get; set; }
        public uint PropertyValue { get; set; }

        public DlPropertyQueryResponseCommand(byte[] byteArray) : base(byteArray)
        {
        }
        protected override BinaryReader ParseParameters(BinaryReader reader)
        {
            PropertyType = (DlPropertyType)reader.ReadByte();
            PropertyValue = reader.ReadUInt32();

            return reader;
        }
    }
}
