/*
 * Builds a scan request whose three one-byte fields, Modulus, HopCountMin and HopCountMax, are
 * written in that order as a three-byte payload, rebuilt on every read of Parameters.
 */
using System.IO;

namespace Syrivan.BradeFen.Command
{
    public sealed class BsScanRequestCommand : MeshCommand
    {
        public byte Modulus { get; set; }
        public byte HopCountMin { get; set; }
        public byte HopCountMax { get; set; }

        public BsScanRequestCommand(ushort destinationAddress, byte modulus, byte hopCountMin, byte hopCountMax)
        {
            SourceAddress = 0;
            DestinationAddress = destinationAddress;
            Opcode = MeshOpcode.BS_CMD_SCAN_REQUEST;
            VendorId = MeshOpcode.BS_VENDOR_ID;
            // The values are stored as given, with no range or ordering check between HopCountMin
            // and HopCountMax.
            Modulus = modulus;
            HopCountMin = hopCountMin;
            HopCountMax = hopCountMax;
        }

        public override byte[] Parameters
        {
            get
            {
                MemoryStream ms = new MemoryStream();
                BinaryWriter writer = new BinaryWriter(ms);
                // The bytes go out unchanged, so 4, 1 and 3 become 04 01 03.
                writer.Write(Modulus);
                writer.Write(HopCountMin);
                writer.Write(HopCountMax);
                return ms.ToArray();
            }
        }
    }
}
