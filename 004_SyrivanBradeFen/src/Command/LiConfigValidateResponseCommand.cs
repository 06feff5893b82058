/*
 * Parses a one-byte config-validate response in which ConfigType is the only field. The enum cast
 * accepts any byte value.
 */
using System.IO;

namespace Syrivan.BradeFen.Command
{
    public sealed class LiConfigValidateResponseCommand : MeshCommand
    {
        public LiConfigType ConfigType { get; set; }

        public LiConfigValidateResponseCommand(byte[] byteArray) : base(byteArray)
        {
        }
        protected override BinaryReader ParseParameters(BinaryReader reader)
        {
            ConfigType = (LiConfigType)reader.ReadByte();

            return reader;
        }
    }
}
