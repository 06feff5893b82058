/*
 * Enabled, Model and Sensitivity are 0 to 2; Target, Level and Time are 0x10 to 0x12.
 */
namespace Syrivan.BradeFen.Command
{
    public enum MsConfigType
    {
        Enabled = 0,

        Model = 1,

        Sensitivity = 2,

        Target = 0x10,

        Level = 0x11,

        Time = 0x12,
    }
}
