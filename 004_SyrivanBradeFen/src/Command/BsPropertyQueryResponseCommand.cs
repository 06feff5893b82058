/*
 * Parses a nine-byte property-query response: DeviceId (4 bytes), PropertyType (1 byte) and
 * PropertyValue (4 bytes), read in order. The enum cast accepts any byte.
 */
using System.IO;

namespace Syrivan.BradeFen.Command
{
    public sealed class BsPropertyQueryResponseCommand : MeshCommand
    {
        public uint DeviceId { get; set; }
        public BsPropertyType PropertyType { get; set; }
        public uint PropertyValue { get; set; }

        public BsPropertyQueryResponseCommand(byte[] byteArray) : base(byteArray)
        {
        }
        protected override BinaryReader ParseParameters(BinaryReader reader)
        {
            DeviceId = reader.ReadUInt32();
            PropertyType = (BsPropertyType)reader.ReadByte();
            // The value is always read as an unsigned 32-bit number, whatever the property type.
            PropertyValue = reader.ReadUInt32();

            return reader;
        }
    }
}
