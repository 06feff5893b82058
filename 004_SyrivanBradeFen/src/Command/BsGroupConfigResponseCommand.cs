/*
 * Parses a reply to a group configuration request; Parameters throws, so it is only ever read from
 * bytes.
 */
using System;
using System.IO;

namespace Syrivan.BradeFen.Command
{
    public sealed class BsGroupConfigResponseCommand : MeshCommand
    {
        public BsGroupConfigOperation Operation { get; set; }
        public bool IsSuccess { get; set; }

        public BsGroupConfigResponseCommand(byte[] byteArray) : base(byteArray)
        {
        }

        public override byte[] Parameters => throw new NotSupportedException();

        /// <summary>
        /// Reads the operation byte, then a success flag where any nonzero byte counts as true.
        /// </summary>
        protected override BinaryReader ParseParameters(BinaryReader reader)
        {
            Operation = (BsGroupConfigOperation)reader.ReadByte();
            IsSuccess = reader.ReadBoolean();
            return reader;
        }
    }
}
