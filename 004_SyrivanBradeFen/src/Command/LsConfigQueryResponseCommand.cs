/*
 * Parses a five-byte config-query response: the ConfigType byte, then ConfigValue as a
 * little-endian unsigned 32-bit number, so FF FF FF FF gives 4294967295.
 */
using System.IO;

namespace Syrivan.BradeFen.Command
{
    public sealed class LsConfigQueryResponseCommand : MeshCommand
    {
        public LsConfigType ConfigType { get; set; }
        public uint ConfigValue { get; set; }

        public LsConfigQueryResponseCommand(byte[] byteArray) : base(byteArray)
        {
        }
        protected override BinaryReader ParseParameters(BinaryReader reader)
        {
            ConfigType = (LsConfigType)reader.ReadByte();
            ConfigValue = reader.ReadUInt32();

            return reader;
        }
    }
}
