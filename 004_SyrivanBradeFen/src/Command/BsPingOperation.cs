/*
 * Flag values: Set is bit 15 and GlobalReceiver bit 0, so combined they give 0x8001.
 */
using System;

namespace Syrivan.BradeFen.Command
{
    [Flags]
    public enum BsPingOperation
    {
        None = 0,
        Set = 0x8000,
        GlobalReceiver = 1,
    }
}
