/*
 * Parses a two-byte config-set response: ConfigType comes from the first byte and IsSuccess from
 * the second, which counts as true for any nonzero value.
 */
using System.IO;

namespace Syrivan.BradeFen.Command
{
    public sealed class LtConfigSetResponseCommand : MeshCommand
    {
        public LtConfigType ConfigType { get; set; }
        public bool IsSuccess { get; set; }

        public LtConfigSetResponseCommand(byte[] byteArray) : base(byteArray)
        {
        }
        protected override BinaryReader ParseParameters(BinaryReader reader)
        {
            ConfigType = (LtConfigType)reader.ReadByte();
            IsSuccess = reader.ReadBoolean();

            return reader;
        }
    }
}
