/*
 * Parses a five-byte config-query response: ConfigType first, then ConfigValue as a little-endian
 * unsigned 32-bit value, so 2C 01 00 00 gives 300.
 */
using System.IO;

namespace Syrivan.BradeFen.Command
{
    public sealed class LtConfigQueryResponseCommand : MeshCommand
    {
        public LtConfigType ConfigType { get; set; }
        public uint ConfigValue { get; set; }

        public LtConfigQueryResponseCommand(byte[] byteArray) : base(byteArray)
        {
        }
        protected override BinaryReader ParseParameters(BinaryReader reader)
        {
            ConfigType = (LtConfigType)reader.ReadByte();
            ConfigValue = reader.ReadUInt32();

            return reader;
        }
    }
}
