/*
 * Abstract base for a connection to one mesh device over a GATT proxy service, with every
 * operation left to derived classes. The pair, command, notify and OTA characteristics each get
 * their own asynchronous read or write methods, and all of them except SubscribeNotifyAsync take
 * an optional cancellation token. Implementations raise the two events on disconnection and
 * notification updates, and expose the device's mesh name, MAC address and MeshRspAdvertisement.
 */
using System;
using System.Threading.Tasks;
using System.Threading;

namespace Syrivan.BradeFen
{
	public abstract class MeshConnection : IDisposable
	{
		/// <summary>
		/// These are static and not readonly, so reassigning any of them changes the value that
		/// every connection in the process sees.
		/// </summary>
		public static Guid GattProxyService = Guid.Parse("00010203-0405-0607-0809-0a0b0c0d1910");
		public static Guid GattNotifyCharacteristic = Guid.Parse("00010203-0405-0607-0809-0a0b0c0d1911");
		public static Guid GattCommandCharacteristic = Guid.Parse("00010203-0405-0607-0809-0a0b0c0d1912");
		public static Guid GattOtaCharacteristic = Guid.Parse("00010203-0405-0607-0809-0a0b0c0d1913");
		public static Guid GattPairCharacteristic = Guid.Parse("00010203-0405-0607-0809-0a0b0c0d1914");

		public abstract event EventHandler Disconnected;
		public abstract event NotifyUpdatedEventHandler NotifyUpdated;

		public abstract String MeshName { get; }
		public abstract byte[] MacAddress { get; }
		public abstract MeshRspAdvertisement Advertisement { get; }
		public abstract bool OtaFastMode { get; set; }

		public abstract Task WritePairAsync(byte[] data, CancellationToken cancellationToken = default(CancellationToken));
		public abstract Task<byte[]> ReadPairAsync(CancellationToken cancellationToken = default(CancellationToken));
		public abstract Task WriteCommandAsync(byte[] data, CancellationToken cancellationToken = default(CancellationToken));
		public abstract Task WriteNotifyAsync(byte[] data, CancellationToken cancellationToken = default(CancellationToken));
		public abstract Task SubscribeNotifyAsync();
		public abstract Task WriteOtaAsync(byte[] data, CancellationToken cancellationToken = default(CancellationToken));
		public abstract Task<byte[]> ReadOtaAsync(CancellationToken cancellationToken = default(CancellationToken));

		public abstract void Dispose();
	}
}
