/*
 * Parses the reply to a configuration query; Parameters throws NotSupportedException, so instances
 * are only ever read from bytes.
 */
using System;
using System.IO;

namespace Syrivan.BradeFen.Command
{
    public sealed class BsConfigQueryResponseCommand : MeshCommand
    {
        public BsConfigType ConfigType { get; set; }
        public uint ConfigValue { get; set; }

        public BsConfigQueryResponseCommand(byte[] byteArray) : base(byteArray)
        {
        }

        public override byte[] Parameters => throw new NotSupportedException();

        /// <summary>
        /// Expects five bytes: the config type, then the value as a little-endian uint32.
        /// </summary>
        protected override BinaryReader ParseParameters(BinaryReader reader)
        {
            ConfigType = (BsConfigType)reader.ReadByte();
            ConfigValue = reader.ReadUInt32();
            return reader;
        }
    }
}
