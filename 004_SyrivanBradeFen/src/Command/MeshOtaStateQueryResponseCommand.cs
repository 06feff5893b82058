/*
 * Decodes an OTA state reply. The base reads the query-type byte first, then one more byte becomes
 * State; the base call must come first or the bytes are misread.
 */
using System.IO;

namespace Syrivan.BradeFen.Command
{
    public sealed class MeshOtaStateQueryResponseCommand : MeshOtaQueryResponseCommand
    {
        /// <summary>
        /// OTA状态
        /// </summary>
        public MeshOtaState State { get; set; }

        public MeshOtaStateQueryResponseCommand(byte[] byteArray) : base(byteArray)
        {
        }

        protected override BinaryReader ParseParameters(BinaryReader reader)
        {
            reader = base.ParseParameters(reader);
            State = (MeshOtaState)reader.ReadByte();
            return reader;
        }
    }
}
