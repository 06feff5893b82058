/*
 * Builds 16-bit mesh addresses: a unicast address is the device ID itself, and a multicast address
 * adds 32768, so group 5 gives 32773.
 */
namespace Syrivan.BradeFen
{
	public static class MeshAddress
	{
		public const ushort Local = 0;
		public const ushort Broadcast = 65535;
		private const ushort UnicastBase = 0;
		private const ushort MulticastBase = 32768;
		public static ushort GetUnicast(byte deviceId)
		{
			return (ushort)(UnicastBase + deviceId);
		}
		public static ushort GetMulticast(byte groupId)
		{
			return (ushort)(MulticastBase + groupId);
		}
	}
}
