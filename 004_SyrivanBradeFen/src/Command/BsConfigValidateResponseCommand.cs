/*
 * Parses the reply to a validate request; the reply carries only a config type and cannot be
 * serialized.
 */
using System;
using System.IO;

namespace Syrivan.BradeFen.Command
{
    public sealed class BsConfigValidateResponseCommand : MeshCommand
    {
        public BsConfigType ConfigType { get; set; }

        public BsConfigValidateResponseCommand(byte[] byteArray) : base(byteArray)
        {
        }

        public override byte[] Parameters => throw new NotSupportedException();

        /// <summary>
        /// Reads exactly one byte; any bytes after it are left for the caller's reader.
        /// </summary>
        protected override BinaryReader ParseParameters(BinaryReader reader)
        {
            ConfigType = (BsConfigType)reader.ReadByte();
            return reader;
        }
    }
}
