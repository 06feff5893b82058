/*
 * Builds a priority-set command for destinationAddress. Unlike most requests here it carries no
 * DeviceId, and its whole payload is the one byte of NewPriority.
 */
using System.IO;

namespace Syrivan.BradeFen.Command
{
    public sealed class BsPrioritySetCommand : MeshCommand
    {
        public BsActionPriority NewPriority { get; set; }

        public BsPrioritySetCommand(ushort destinationAddress, BsActionPriority newPriority)
        {
            SourceAddress = 0;
            DestinationAddress = destinationAddress;
            Opcode = MeshOpcode.BS_CMD_PRIORITY_SET;
            VendorId = MeshOpcode.BS_VENDOR_ID;
            NewPriority = newPriority;
        }

        public override byte[] Parameters
        {
            get
            {
                MemoryStream ms = new MemoryStream();
                BinaryWriter writer = new BinaryWriter(ms);
                // In an unchecked context, an enum value above 255 keeps only its low eight bits.
                writer.Write((byte)NewPriority);
                return ms.ToArray();
            }
        }
    }
}
