/*
 * Parses a one-byte config-validate response that holds only ConfigType. The enum cast accepts any
 * byte value, whether or not it is a defined member.
 */
using System.IO;

namespace Syrivan.BradeFen.Command
{
    public sealed class LtConfigValidateResponseCommand : MeshCommand
    {
        public LtConfigType ConfigType { get; set; }

        public LtConfigValidateResponseCommand(byte[] byteArray) : base(byteArray)
        {
        }
        protected override BinaryReader ParseParameters(BinaryReader reader)
        {
            ConfigType = (LtConfigType)reader.ReadByte();

            return reader;
        }
    }
}
