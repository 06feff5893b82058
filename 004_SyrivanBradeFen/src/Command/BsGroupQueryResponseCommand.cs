/*
 * Decodes a group-query response whose only payload field is GroupAddress, read as two
 * little-endian bytes, for example 34 12 gives 0x1234.
 */
using System.IO;

namespace Syrivan.BradeFen.Command
{
    public sealed class BsGroupQueryResponseCommand : MeshCommand
    {
        /// <summary>
        /// Values a caller can compare GroupAddress with; ParseParameters stores any value as read.
        /// </summary>
        public const ushort InvalidGroupAddress = 0xFFFF;
        public const ushort EmptyGroupAddress = 0x0000;
        public ushort GroupAddress { get; set; }

        public BsGroupQueryResponseCommand(byte[] byteArray) : base(byteArray)
        {
        }
        protected override BinaryReader ParseParameters(BinaryReader reader)
        {
            GroupAddress = reader.ReadUInt16();

            return reader;
        }
    }
}
