/*
 * Parses an 8-byte advertisement payload into a 2-byte manufacturer ID, a 2-byte product ID and a
 * 4-byte device ID, read little-endian in that order; any other length throws
 * InvalidDataException.
 */
using System;
using System.IO;

namespace Syrivan.BradeFen
{
	public class MeshPriAdvertisement : MeshAdvertisement
	{
		public const int Length = 8;
		public UInt16 ManufacturerId { get; set; }
		public UInt16 ProductId { get; set; }
		public UInt32 DeviceId { get; set; }
		public MeshPriAdvertisement(byte[] rawData)
		{
			if (rawData.Length != Length)
			{
				throw (new InvalidDataException(String.Format("Data length must be {0}", Length)));
			}
			using (var br = new BinaryReader(new MemoryStream(rawData)))
			{
				ManufacturerId = br.ReadUInt16();
				ProductId = br.ReadUInt16();
				DeviceId = br.ReadUInt32();
			}
		}
	}
}
