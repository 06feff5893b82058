/*
 * Parses a one-byte config-validate response that holds only ConfigType. The cast accepts any byte
 * value, whether or not it is defined in the enum.
 */
using System.IO;

namespace Syrivan.BradeFen.Command
{
    public sealed class DlConfigValidateResponseCommand : MeshCommand
    {
        public DlConfigType ConfigType { get; set; }

        public DlConfigValidateResponseCommand(byte[] byteArray) : base(byteArray)
        {
        }
        protected override BinaryReader ParseParameters(BinaryReader reader)
        {
            ConfigType = (DlConfigType)reader.ReadByte();

            return reader;
        }
    }
}
