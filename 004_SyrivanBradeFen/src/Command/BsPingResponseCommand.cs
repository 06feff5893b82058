/*
 * Parses an eight-byte ping response into DeviceId and Seed, each a four-byte little-endian value,
 * read in that order.
 */
using System.IO;

namespace Syrivan.BradeFen.Command
{
    public sealed class BsPingResponseCommand : MeshCommand
    {
        public uint DeviceId { get; set; }
        public uint Seed { get; set; }

        public BsPingResponseCommand(byte[] byteArray) : base(byteArray)
        {
        }
        protected override BinaryReader ParseParameters(BinaryReader reader)
        {
            DeviceId = reader.ReadUInt32();
            Seed = reader.ReadUInt32();

            return reader;
        }
    }
}
