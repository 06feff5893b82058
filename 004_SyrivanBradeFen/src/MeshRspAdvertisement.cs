/*
 * Parses a 29-byte advertisement payload, together with a separately supplied name, into
 * manufacturer, product, device, profile, status, mesh address and version fields; any other
 * length throws InvalidDataException.
 */
using System;
using System.IO;

namespace Syrivan.BradeFen
{
	public class MeshRspAdvertisement : MeshAdvertisement
	{
		public const int Length = 29;
		public String Name { get; set; }
		public UInt16 ManufacturerId { get; set; }
		public UInt16 ProductId { get; set; }
		public UInt32 DeviceId { get; set; }
		public UInt16 ProfileId { get; set; }
		public byte Status { get; set; }
		public UInt16 MeshAddress { get; set; }
		public UInt32 Version { get; set; }
		public MeshRspAdvertisement(String name, byte[] rawData)
		{
			if (rawData.Length != Length)
			{
				throw (new InvalidDataException(String.Format("Data length must be {0}", Length)));
			}
			Name = name;
			// The fields are read little-endian from the first 17 bytes only; the remaining 12
			// bytes are not read.
			using (var br = new BinaryReader(new MemoryStream(rawData)))
			{
				ManufacturerId = br.ReadUInt16();
				ProductId = br.ReadUInt16();
				DeviceId = br.ReadUInt32();
				ProfileId = br.ReadUInt16();
				Status = br.ReadByte();
				MeshAddress = br.ReadUInt16();
				Version = br.ReadUInt32();
			}
		}
	}
}
