/*
 * Parses a mesh-information set response: a four-byte DeviceId, then one type byte. The enum cast
 * accepts any byte value, whether or not it names a defined member.
 */
using System.IO;

namespace Syrivan.BradeFen.Command
{
    public sealed class BsMeshInformationSetResponseCommand : MeshCommand
    {
        public uint DeviceId { get; set; }
        public BsMeshInformationType InformationType { get; set; }

        public BsMeshInformationSetResponseCommand(byte[] byteArray) : base(byteArray)
        {
        }
        protected override BinaryReader ParseParameters(BinaryReader reader)
        {
            DeviceId = reader.ReadUInt32();
            InformationType = (BsMeshInformationType)reader.ReadByte();

            return reader;
        }
    }
}
