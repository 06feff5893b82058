/*
 * Base class for OTA query replies: ParseParameters consumes the leading query-type byte and
 * returns the reader, so derived replies can continue from the next byte.
 */
using System;
using System.IO;

namespace Syrivan.BradeFen.Command
{
    public class MeshOtaQueryResponseCommand : MeshCommand
    {
        public MeshOtaQueryType QueryType { get; set; }

        public MeshOtaQueryResponseCommand(byte[] byteArray) : base(byteArray)
        {
        }

        public override byte[] Parameters
        {
            get { throw new NotImplementedException(); }
        }

        protected override BinaryReader ParseParameters(BinaryReader reader)
        {
            QueryType = (MeshOtaQueryType)reader.ReadByte();
            return reader;
        }
    }
}
