/*
 * Parses a two-byte property-set response: the PropertyType byte, then a status byte that
 * ReadBoolean reads as true for any nonzero value, so 02 gives true.
 */
using System.IO;

namespace Syrivan.BradeFen.Command
{
    public sealed class DlPropertySetResponseCommand : MeshCommand
    {
        public DlPropertyType PropertyType { get; set; }
        public bool IsSuccess { get; set; }

        public DlPropertySetResponseCommand(byte[] byteArray) : base(byteArray)
        {
        }
        protected override BinaryReader ParseParameters(BinaryReader reader)
        {
            PropertyType = (DlPropertyType)reader.ReadByte();
            IsSuccess = reader.ReadBoolean();

            return reader;
        }
    }
}
