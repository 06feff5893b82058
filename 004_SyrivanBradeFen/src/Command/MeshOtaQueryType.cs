/*
 * Two query kinds with gapped codes: Version 0 and State 5.
 */
using System;

namespace Syrivan.BradeFen.Command
{
    public enum MeshOtaQueryType
    {
        Version = 0,
        State = 5
    }
}
