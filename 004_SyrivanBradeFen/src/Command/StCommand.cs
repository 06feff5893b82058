/*
 * Defines the St requests and replies. Each request carries a destination, the St vendor id and an
 * opcode, and most carry a one-byte request id. Each reply decodes a request id byte, which
 * callers can compare with the id they sent. The snapshot reply yields a ushort snapshot id, and
 * the count, get and compute requests take a ushort snapshot of the same width. The reset request
 * sends only a seed byte. All multi-byte numbers go through BinaryWriter and BinaryReader, so they
 * travel little-endian.
 */
using System;
using System.IO;

namespace Syrivan.BradeFen.Command
{
    public sealed class StComputeRequestCommand : MeshCommand
    {
        /// <summary>
        /// 计算的请求ID: 0~255
        /// </summary>
        public byte RequestId { get; set; }

        /// <summary>
        /// 数据快照ID
        /// </summary>
        public ushort Snapshot { get; set; }

        /// <summary>
        /// 数据起始下标
        /// </summary>
        public ushort Index { get; set; }

        /// <summary>
        /// 数据个数
        /// </summary>
        public ushort Count { get; set; }

        /// <summary>
        /// 计算类型
        /// </summary>
        public StComputeType Type { get; set; }

        /// <summary>
        /// Every argument is stored unchanged; there is no check that Index plus Count stays inside
        /// the snapshot.
        /// </summary>
        public StComputeRequestCommand(ushort destinationAddress, byte requestId, ushort snapshot, ushort index, ushort count, StComputeType type)
        {
            SourceAddress = 0;
            DestinationAddress = destinationAddress;
            Opcode = MeshOpcode.ST_CMD_COMPUTE_REQUEST;
            VendorId = MeshOpcode.ST_VENDOR_ID;
            RequestId = requestId;
            Snapshot = snapshot;
            Index = index;
            Count = count;
            Type = type;
        }

        public override byte[] Parameters
        {
            get
            {
                // Eight bytes in this order: RequestId, Snapshot, Index and Count as two bytes
                // each in little-endian, then Type. Snapshot 0x0102, index 0 and count 10 give 02
                // 01 00 00 0A 00 between the id byte and the type byte.
                var stream = new MemoryStream();
                var writer = new BinaryWriter(stream);

                writer.Write(RequestId);
                writer.Write(Snapshot);
                writer.Write(Index);
                writer.Write(Count);
                writer.Write((byte)Type);

                return stream.ToArray();
            }
        }
    }


    public sealed class StComputeResponseCommand : MeshCommand
    {

        /// <summary>
        /// 计算的请求ID: 0~255
        /// </summary>
        public byte RequestId { get; set; }

        /// <summary>
        /// 结果值 (4字节)
        /// </summary>
        public byte[] Value { get; set; }

        public StComputeResponseCommand(byte[] byteArray) : base(byteArray)
        {
        }

        public override byte[] Parameters
        {
            get { throw new NotImplementedException(); }
        }


        /// <summary>
        /// Reads the id byte, then up to four raw result bytes. ReadBytes returns a shorter array
        /// rather than throwing when fewer bytes remain, so Value can be shorter than four on a
        /// truncated reply. The bytes are left undecoded.
        /// </summary>
        protected override BinaryReader ParseParameters(BinaryReader reader)
        {
            RequestId = reader.ReadByte();
            Value = reader.ReadBytes(4);

            return reader;
        }
    }


    public sealed class StCountRequestCommand : MeshCommand
    {
        /// <summary>
        /// 统计的请求ID: 0~255
        /// </summary>
        public byte RequestId { get; set; }

        /// <summary>
        /// 数据位置
        /// </summary>
        public ushort Snapshot { get; set; }

        /// <summary>
        /// The snapshot is stored unchanged and is sent after the id.
        /// </summary>
        public StCountRequestCommand(ushort destinationAddress, byte requestId, ushort snapshot)
        {
            SourceAddress = 0;
            DestinationAddress = destinationAddress;
            Opcode = MeshOpcode.ST_CMD_COUNT_REQUEST;
            VendorId = MeshOpcode.ST_VENDOR_ID;
            RequestId = requestId;
            Snapshot = snapshot;
        }

        public override byte[] Parameters
        {
            get
            {
                // Three bytes: the request id, then the snapshot as a little-endian ushort.
                var stream = new MemoryStream();
                var writer = new BinaryWriter(stream);

                writer.Write(RequestId);
                writer.Write(Snapshot);

                return stream.ToArray();
            }
        }
    }


    public sealed class StCountResponseCommand : MeshCommand
    {
        /// <summary>
        /// 统计的请求ID: 0~255
        /// </summary>
        public byte RequestId { get; set; }

        /// <summary>
        /// 统计记录的个数
        /// </summary>
        public ushort Count { get; set; }

        public StCountResponseCommand(byte[] byteArray) : base(byteArray)
        {
        }

        public override byte[] Parameters
        {
            get { throw new NotImplementedException(); }
        }


        /// <summary>
        /// Reads the id byte, then a little-endian ushort count; 05 03 01 gives id 5 and count 259.
        /// </summary>
        protected override BinaryReader ParseParameters(BinaryReader reader)
        {
            RequestId = reader.ReadByte();
            Count = reader.ReadUInt16();

            return reader;
        }
    }


    public sealed class StGetRequestCommand : MeshCommand
    {
        /// <summary>
        /// 获取的请求ID: 0~255
        /// </summary>
        public byte RequestId { get; set; }

        /// <summary>
        /// 数据位置
        /// </summary>
        public ushort Snapshot { get; set; }

        /// <summary>
        /// 数据下标
        /// </summary>
        public ushort Index { get; set; }

        public StGetRequestCommand(ushort destinationAddress, byte requestId, ushort snapshot, ushort index)
        {
            SourceAddress = 0;
            DestinationAddress = destinationAddress;
            Opcode = MeshOpcode.ST_CMD_GET_REQUEST;
            VendorId = MeshOpcode.ST_VENDOR_ID;
            RequestId = requestId;
            Snapshot = snapshot;
            Index = index;
        }

        public override byte[] Parameters
        {
            get
            {
                // Five bytes: the request id, then snapshot and index as little-endian ushorts.
                // For example, id 1, snapshot 2 and index 3 give 01 02 00 03 00.
                var stream = new MemoryStream();
                var writer = new BinaryWriter(stream);

                writer.Write(RequestId);
                writer.Write(Snapshot);
                writer.Write(Index);

                return stream.ToArray();
            }
        }
    }


    public sealed class StGetResponseCommand : MeshCommand
    {

        /// <summary>
        /// 获取的请求ID: 0~255
        /// </summary>
        public byte RequestId { get; set; }

        /// <summary>
        /// 数据 (8字节)
        /// </summary>
        public byte[] Data { get; set; }

        public StGetResponseCommand(byte[] byteArray) : base(byteArray)
        {
        }

        public override byte[] Parameters
        {
            get { throw new NotImplementedException(); }
        }


        /// <summary>
        /// Reads the id byte and up to eight data bytes. A truncated reply yields a shorter Data
        /// array instead of an exception.
        /// </summary>
        protected override BinaryReader ParseParameters(BinaryReader reader)
        {
            RequestId = reader.ReadByte();
            Data = reader.ReadBytes(8);

            return reader;
        }
    }


    public sealed class StResetCommand : MeshCommand
    {
        public byte Seed { get; set; }

        /// <summary>
        /// Unlike the other St requests, this message carries no request id, only the seed.
        /// </summary>
        public StResetCommand(ushort destinationAddress, byte seed)
        {
            SourceAddress = 0;
            DestinationAddress = destinationAddress;
            Opcode = MeshOpcode.ST_CMD_RESET;
            VendorId = MeshOpcode.ST_VENDOR_ID;
            Seed = seed;
        }

        public override byte[] Parameters
        {
            get
            {
                // The payload is the single seed byte.
                var stream = new MemoryStream();
                var writer = new BinaryWriter(stream);
                
                writer.Write(Seed);
                
                return stream.ToArray();
            }
        }
    }


    public sealed class StSnapshotRequestCommand : MeshCommand
    {
        /// <summary>
        /// 快照的请求ID: 0~255
        /// </summary>
        public byte RequestId { get; set; }

        public StSnapshotRequestCommand(ushort destinationAddress, byte requestId)
        {
            SourceAddress = 0;
            DestinationAddress = destinationAddress;
            Opcode = MeshOpcode.ST_CMD_SNAPSHOT_REQUEST;
            VendorId = MeshOpcode.ST_VENDOR_ID;
            RequestId = requestId;
        }

        public override byte[] Parameters
        {
            get
            {
                // The payload is one byte, the request id, which the snapshot reply carries back
                // for matching.
                var stream = new MemoryStream();
                var writer = new BinaryWriter(stream);
                
                writer.Write(RequestId);
                
                return stream.ToArray();
            }
        }
    }


    public sealed class StSnapshotResponseCommand : MeshCommand
    {
        /// <summary>
        /// Equals the ushort read from the bytes FF FF, the largest value Snapshot can hold;
        /// callers can compare Snapshot against it.
        /// </summary>
        public const ushort Invalid = 0xFFFF;

        /// <summary>
        /// 快照的请求ID: 0~255
        /// </summary>
        public byte RequestId { get; set; }

        /// <summary>
        /// 数据的快照Id
        /// </summary>
        public ushort Snapshot { get; set; }

        public StSnapshotResponseCommand(byte[] byteArray) : base(byteArray)
        {
        }

        public override byte[] Parameters
        {
            get { throw new NotImplementedException(); }
        }


        /// <summary>
        /// Reads the id byte, then a little-endian ushort snapshot id; 07 0A 00 gives id 7 and
        /// snapshot 10.
        /// </summary>
        protected override BinaryReader ParseParameters(BinaryReader reader)
        {
            RequestId = reader.ReadByte();
            Snapshot = reader.ReadUInt16();

            return reader;
        }
    }
}
