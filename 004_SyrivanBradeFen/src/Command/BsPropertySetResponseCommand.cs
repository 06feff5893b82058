/*
 * Parses a two-byte property-set response: the PropertyType byte, which the cast accepts whatever
 * its value, then a status byte that ReadBoolean maps to true when nonzero.
 */
using System.IO;

namespace Syrivan.BradeFen.Command
{
    public sealed class BsPropertySetResponseCommand : MeshCommand
    {
        public BsPropertyType PropertyType { get; set; }
        public bool IsSuccess { get; set; }

        public BsPropertySetResponseCommand(byte[] byteArray) : base(byteArray)
        {
        }
        protected override BinaryReader ParseParameters(BinaryReader reader)
        {
            PropertyType = (BsPropertyType)reader.ReadByte();
            IsSuccess = reader.ReadBoolean();

            return reader;
        }
    }
}
