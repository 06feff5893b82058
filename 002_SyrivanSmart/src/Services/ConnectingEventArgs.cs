/*
 * Event payload carrying the Plugin.BLE device that a connection attempt is aimed at.
 */
using System;
using Plugin.BLE.Abstractions.Contracts;

namespace Syrivan.Smart.Services
{
    public class ConnectingEventArgs : EventArgs
    {
        public IDevice Device { get; set; }

        public ConnectingEventArgs(IDevice device)
        {
            Device = device;
        }
    }
}
