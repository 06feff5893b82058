/*
 * Parses a device's control reply, which carries a device id and an operation; it is parse-only
 * because Parameters throws.
 */
using System;
using System.IO;

namespace Syrivan.BradeFen.Command
{
    /// <summary>
    /// Control command response from a device.
    /// </summary>
    public sealed class BsControlResponseCommand : MeshCommand
    {
        public uint DeviceId { get; set; }
        public BsControlOperation Operation { get; set; }

        public BsControlResponseCommand(byte[] byteArray) : base(byteArray)
        {
        }

        public override byte[] Parameters => throw new NotSupportedException();

        /// <summary>
        /// Field order mirrors the request payload: a little-endian uint32 device id, then one
        /// operation byte.
        /// </summary>
        protected override BinaryReader ParseParameters(BinaryReader reader)
        {
            DeviceId = reader.ReadUInt32();
            Operation = (BsControlOperation)reader.ReadByte();
            return reader;
        }
    }
}
