/*
 * Three values; None is the zero value, so the default.
 */
namespace Syrivan.Smart.Helpers
{
    public enum IconType
    {
        None,
        Place,
        Device
    }
}
