/*
 * Streams a firmware image to a device over the session connection's OTA channel, one packet per
 * NextAsync call. GetNextPacket cuts the image into 20-byte data packets, each a little-endian
 * block index, 16 image bytes and a checksum, and ends with a 4-byte packet carrying the index one
 * past the last block. After every eighth data packet NextAsync reads a reply and checks its first
 * byte.
 */
using Syrivan.BradeFen.Command;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Syrivan.BradeFen.Process
{
    public class OtaUpgradeProcess : MeshProcess
    {
        public const int BlockSize = 16;

        public MeshSession Session { get; private set; }
        public byte[] FirmwareImage { get; private set; }
        /// <summary>
        /// Ceiling division: a 33-byte image gives 33 / 16 = 2, plus 1 for the 1-byte remainder, so
        /// 3 blocks.
        /// </summary>
        public int BlockCount
        {
            get
            {
                return FirmwareImage.Length / BlockSize + (FirmwareImage.Length % BlockSize == 0 ? 0 : 1);
            }
        }
        public ushort BlockIndex { get; private set; }

        public OtaUpgradeProcess(MeshSession session, byte[] firmwareImage)
        {
            Session = session;
            FirmwareImage = firmwareImage;
            BlockIndex = 0;
        }

        public override void Dispose()
        {
        }

        public override async Task<bool> NextAsync(CancellationToken cancellationToken = default)
        {
            byte[] packet = GetNextPacket();
            await Session.Connection.WriteOtaAsync(packet, cancellationToken);
            // GetNextPacket has already moved BlockIndex past a data packet just sent, so one is
            // subtracted to get that packet's index.
            int sentPacketIndex = BlockIndex - 1; // Be careful, since index got already incremented.
            // Data packets 8, 16, 24 and so on are followed by a read; packet 0 and the final
            // 4-byte packet never are.
            if (packet.Length != 4 && sentPacketIndex > 0 && sentPacketIndex % 8 == 0)
            {
                byte[] response = await Session.Connection.ReadOtaAsync(cancellationToken);
                if (response[0] != 0xE0)
                {
                    throw new Exception("Invalid OTA response received.");
                }
            }
            // True while data packets remain; false once the final 4-byte packet has been written.
            return packet.Length != 4;
        }

        /// <summary>
        /// Return next packet and modify the internal state.
        /// </summary>
        /// <returns></returns>
        public byte[] GetNextPacket()
        {
            // Once the image is used up BlockIndex stops moving, so every later call returns the
            // same final packet; an empty image sends only a final packet with index 0.
            byte[] block = GetBlock(BlockIndex);
            if (block != null)
            {
                byte[] packet = GetDataPacket(BlockIndex, block);
                BlockIndex++;
                return packet;
            }
            return GetLastPacket(BlockIndex);
        }

        public byte[] GetDataPacket(ushort index, byte[] block)
        {
            // 2 index bytes, 16 block bytes and 2 checksum bytes fill the array exactly; the
            // checksum slot is still zero when ComputeCrc runs, and ComputeCrc skips it anyway.
            byte[] crcTarget = new byte[20];
            using (var memoryStream = new MemoryStream(crcTarget))
            using (var writer = new BinaryWriter(memoryStream))
            {
                writer.Write(index);
                writer.Write(block);
                writer.Write(ComputeCrc(crcTarget));
                return crcTarget;
            }
        }

        public byte[] GetLastPacket(ushort index)
        {
            byte[] crcTarget = new byte[4];
            using (var memoryStream = new MemoryStream(crcTarget))
            using (var writer = new BinaryWriter(memoryStream))
            {
                writer.Write(index);
                writer.Write(ComputeCrc(crcTarget));
                return crcTarget;
            }
        }

        public byte[] GetBlock(int index)
        {
            // With a 20-byte image, block 1 starts at offset 16, has 4 bytes left and gets 12
            // bytes of 0xFF, so every block is exactly 16 bytes.
            int offset = index * BlockSize;
            int remaining = FirmwareImage.Length - offset;
            if (offset >= FirmwareImage.Length)
            {
                return null;
            }

            if (remaining < BlockSize)
            {
                var padding = Enumerable.Repeat((byte)0xFF, BlockSize - remaining);
                return FirmwareImage.Skip(offset).Take(remaining).Concat(padding).ToArray();
            }
            else
            {
                return FirmwareImage.Skip(offset).Take(BlockSize).ToArray();
            }
        }

        public ushort ComputeCrc(byte[] data)
        {
            ushort[] table = new ushort[] {
                0x0000, 0xA001
            };
            ushort crcValue = 0xFFFF;
            for (int i = 0; i < data.Length - 2; i++)
            {
                byte bufferData = data[i];
                for (int j = 0; j < 8; j++)
                {
                    // >> binds tighter than ^, so the value is shifted right and then XORed with
                    // table[0] or table[1], picked by the low bit of crcValue ^ bufferData; data
                    // bits enter low bit first and the last two bytes are skipped.
                    crcValue = (ushort)(crcValue >> 1 ^ table[(crcValue ^ bufferData) % table.Length]);
                    bufferData >>= 1;
                }
            }
            return crcValue;
        }
    }
}
