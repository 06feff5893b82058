/*
 * Represents one mesh command packet and converts it to and from its byte layout. The layout is a
 * 3-byte sequence number, 2-byte source and destination addresses, a 1-byte opcode, a 2-byte
 * vendor ID, then the parameter bytes, with multi-byte fields little-endian. ToByteArray writes
 * that layout. The byte-array constructor reads it back through ParseHeader and then
 * ParseParameters, which derived classes may override to read the remainder.
 */
using System;
using System.IO;

namespace Syrivan.BradeFen
{
	public class MeshCommand
	{
		public UInt16 SourceAddress { get; set; }
		public UInt16 DestinationAddress { get; set; }
		public byte Opcode { get; protected set; }
		public UInt16 VendorId { get; protected set; }
		public virtual byte[] Parameters { get; private set; }

		public MeshCommand()
		{ }
		public MeshCommand(UInt16 sourceAddress, UInt16 destinationAddress, byte opcode, UInt16 vendorId, byte[] parameters)
		{
			SourceAddress = sourceAddress;
			DestinationAddress = destinationAddress;
			Opcode = opcode;
			VendorId = vendorId;
			Parameters = parameters;
		}
		public MeshCommand(UInt16 destinationAddress, byte opcode, UInt16 vendorId, byte[] parameters)
			: this(
				MeshAddress.Local,
				destinationAddress,
				opcode,
				vendorId,
				parameters
			)
		{
		}
		public MeshCommand(byte[] byteArray)
		{
			var br = ParseHeader(byteArray);
			ParseParameters(br);
		}

		public byte[] ToByteArray(int sequenceNumber)
		{
			var memoryStream = new MemoryStream();
			var bw = new BinaryWriter(memoryStream);

			// (3) ビットコンバーターの解釈がリトルエンディアンかどうかによって、Byte配列を反転させる。
			var seqBytes = BitConverter.GetBytes(sequenceNumber);
			if (!BitConverter.IsLittleEndian)
			{
				Array.Reverse(seqBytes);
			}

			// Only the low three bytes are written, least significant first, so 0x0A0B0C becomes
			// 0C 0B 0A and any higher byte is dropped.
			bw.Write(seqBytes, 0, 3);
			bw.Write(SourceAddress);
			bw.Write(DestinationAddress);
			bw.Write(Opcode);
			bw.Write(VendorId);
			if (Parameters != null)
			{
				bw.Write(Parameters);
			}
			return memoryStream.ToArray();
		}

		protected BinaryReader ParseHeader(byte[] byteArray)
		{
			var br = new BinaryReader(new MemoryStream(byteArray));

			br.ReadBytes(3);	// Seq
			SourceAddress = br.ReadUInt16();
			// The destination bytes are skipped rather than read, so a freshly parsed command
			// reports MeshAddress.Local as its destination.
			DestinationAddress = MeshAddress.Local;
			br.ReadBytes(2); // dest addr
			Opcode = br.ReadByte();
			VendorId = br.ReadUInt16();

			return br;
		}

		protected virtual BinaryReader ParseParameters(BinaryReader reader)
		{
			var ms = reader.BaseStream;
			Parameters = reader.ReadBytes((int)(ms.Length - ms.Position));
			return reader;
		}
	}
}
