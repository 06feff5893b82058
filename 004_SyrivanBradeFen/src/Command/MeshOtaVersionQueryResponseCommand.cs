/*
 * Decodes an OTA version reply: the base consumes the query-type byte, then a little-endian uint32
 * follows, so 01 00 01 00 00 gives version 256.
 */
using System;
using System.IO;

namespace Syrivan.BradeFen.Command
{
    public sealed class MeshOtaVersionQueryResponseCommand : MeshOtaQueryResponseCommand
    {
        /// <summary>
        /// 新固件版本
        /// </summary>
        public uint Version { get; set; }

        public MeshOtaVersionQueryResponseCommand(byte[] byteArray) : base(byteArray)
        {
        }

        protected override BinaryReader ParseParameters(BinaryReader reader)
        {
            reader = base.ParseParameters(reader);
            Version = reader.ReadUInt32();
            return reader;
        }
    }
}
