/*
 * Parses a five-byte kickout response: a little-endian DeviceId, then one status byte that
 * ReadBoolean maps to true for any nonzero value.
 */
using System.IO;

namespace Syrivan.BradeFen.Command
{
    public sealed class BsKickoutResponseCommand : MeshCommand
    {
        public uint DeviceId { get; set; }
        public bool IsSuccess { get; set; }

        public BsKickoutResponseCommand(byte[] byteArray) : base(byteArray)
        {
        }
        protected override BinaryReader ParseParameters(BinaryReader reader)
        {
            DeviceId = reader.ReadUInt32();
            IsSuccess = reader.ReadBoolean();

            return reader;
        }
    }
}
