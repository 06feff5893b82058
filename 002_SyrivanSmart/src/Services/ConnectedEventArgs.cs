/*
 * Event payload carrying the MeshSession passed to the event's subscribers.
 */
using System;
using Syrivan.BradeFen;

namespace Syrivan.Smart.Services
{
    public class ConnectedEventArgs : EventArgs
    {
        public MeshSession Session { get; set; }

        public ConnectedEventArgs(MeshSession session)
        {
            Session = session;
        }
    }
}
