/*
 * Lists the three group configuration operations, coded 0 to 2.
 */
namespace Syrivan.BradeFen.Command
{
    public enum BsGroupConfigOperation
    {
        Clear = 0,
        Add   = 1,
        Delete = 2,
    }
}
