/*
 * Event data holding one byte array, Value, set at construction.
 */
using System;

namespace Syrivan.BradeFen
{
	public class NotifyUpdatedEventArgs : EventArgs
	{
		public byte[] Value { get; }
		public NotifyUpdatedEventArgs(byte[] value)
		{
			Value = value;
		}
	}
}
