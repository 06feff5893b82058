/*
 * Parses a five-byte config-query response: the ConfigType byte first, then ConfigValue as a
 * little-endian unsigned 32-bit value, so 10 00 00 00 gives 16.
 */
using System.IO;

namespace Syrivan.BradeFen.Command
{
    public sealed class DlConfigQueryResponseCommand : MeshCommand
    {
        public DlConfigType ConfigType { get; set; }
        public uint ConfigValue { get; set; }

        public DlConfigQueryResponseCommand(byte[] byteArray) : base(byteArray)
        {
        }
        protected override BinaryReader ParseParameters(BinaryReader reader)
        {
            ConfigType = (DlConfigType)reader.ReadByte();
            ConfigValue = reader.ReadUInt32();

            return reader;
        }
    }
}
