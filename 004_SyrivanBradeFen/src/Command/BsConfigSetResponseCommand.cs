/*
 * Parses a device's answer to a configuration write; it cannot be turned back into bytes, since
 * Parameters throws.
 */
using System;
using System.IO;

namespace Syrivan.BradeFen.Command
{
    public sealed class BsConfigSetResponseCommand : MeshCommand
    {
        public BsConfigType ConfigType { get; set; }
        public bool IsSuccess { get; set; }

        public BsConfigSetResponseCommand(byte[] byteArray) : base(byteArray)
        {
        }

        public override byte[] Parameters => throw new NotSupportedException();

        /// <summary>
        /// Reads the config type byte, then a success flag where any nonzero byte is true.
        /// </summary>
        protected override BinaryReader ParseParameters(BinaryReader reader)
        {
            ConfigType = (BsConfigType)reader.ReadByte();
            IsSuccess = reader.ReadBoolean();
            return reader;
        }
    }
}
