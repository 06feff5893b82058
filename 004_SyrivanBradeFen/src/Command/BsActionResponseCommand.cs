/*
 * Parses a device's action reply from raw bytes; it can only be read, since Parameters throws
 * NotSupportedException.
 */
using System;
using System.IO;

namespace Syrivan.BradeFen.Command
{
    /// <summary>
    /// Mesh control command response sent by a device.
    /// </summary>
    public sealed class BsActionResponseCommand : MeshCommand
    {
        public BsActionType Type { get; set; }
        public bool IsExecuted { get; set; }

        public BsActionResponseCommand(byte[] byteArray) : base(byteArray)
        {
        }

        public override byte[] Parameters => throw new NotSupportedException();

        /// <summary>
        /// Reads two bytes in order: the action type, then an executed flag where any nonzero byte
        /// counts as true.
        /// </summary>
        protected override BinaryReader ParseParameters(BinaryReader reader)
        {
            Type = (BsActionType)reader.ReadByte();
            IsExecuted = reader.ReadBoolean();
            return reader;
        }
    }
}
