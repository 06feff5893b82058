/*
 * Parses a two-byte config-set response into ConfigType and IsSuccess. The type byte comes first,
 * and any nonzero second byte counts as success.
 */
using System.IO;

namespace Syrivan.BradeFen.Command
{
    public sealed class DlConfigSetResponseCommand : MeshCommand
    {
        public DlConfigType ConfigType { get; set; }
        public bool IsSuccess { get; set; }

        public DlConfigSetResponseCommand(byte[] byteArray) : base(byteArray)
        {
        }
        protected override BinaryReader ParseParameters(BinaryReader reader)
        {
            ConfigType = (DlConfigType)reader.ReadByte();
            IsSuccess = reader.ReadBoolean();

            return reader;
        }
    }
}
