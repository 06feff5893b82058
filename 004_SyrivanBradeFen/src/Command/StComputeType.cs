/*
 * Average is 0 and Minimum, Maximum and Duty are 0x10 to 0x12; AvgMinMaxDty has its own code,
 * 0x1F.
 */
namespace Syrivan.BradeFen.Command
{
    public enum StComputeType
    {
        Average = 0,
        Minimum = 0x10,
        Maximum,
        Duty,
        AvgMinMaxDty = 0x1F,
    }
}
