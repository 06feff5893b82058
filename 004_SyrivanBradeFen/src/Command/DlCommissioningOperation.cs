/*
 * Flag values where Abort is zero, the empty set; AddressAssignment plus Configuration gives 3.
 */
using System;

namespace Syrivan.BradeFen.Command
{
    [Flags]
    public enum DlCommissioningOperation
    {
        Abort = 0,
        AddressAssignment = 1,
        Configuration = 2,
    }
}
