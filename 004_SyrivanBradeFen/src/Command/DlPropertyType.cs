/*
 * Numbers the commissioning property kinds consecutively from 0 to 2.
 */
namespace Syrivan.BradeFen.Command
{
    public enum DlPropertyType
    {
        CommissioningOperation = 0x0,
        CommissioningState,
        CommissioningAddress,
    }
}
