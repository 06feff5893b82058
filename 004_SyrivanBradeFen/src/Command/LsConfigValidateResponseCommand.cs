/*
 * Parses a one-byte config-validate response whose only field is ConfigType. The cast takes any
 * byte, whether or not it is a defined enum member.
 */
using System.IO;

namespace Syrivan.BradeFen.Command
{
    public sealed class LsConfigValidateResponseCommand : MeshCommand
    {
        public LsConfigType ConfigType { get; set; }

        public LsConfigValidateResponseCommand(byte[] byteArray) : base(byteArray)
        {
        }
        protected override BinaryReader ParseParameters(BinaryReader reader)
        {
            ConfigType = (LsConfigType)reader.ReadByte();

            return reader;
        }
    }
}
