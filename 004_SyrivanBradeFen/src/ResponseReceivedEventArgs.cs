/*
 * Carries one received reply of type T to event subscribers in the public Command field.
 */
using System;

namespace Syrivan.BradeFen
{
    public class ResponseReceivedEventArgs<T> : EventArgs
    {
        public T Command;

        public ResponseReceivedEventArgs(T command)
        {
            Command = command;
        }
    }
}
