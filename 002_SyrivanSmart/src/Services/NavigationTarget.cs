/*
 * Names the three pages that navigation can be sent to.
 */
namespace Syrivan.Smart.Services
{
    public enum NavigationTarget
    {
        ZonePage,
        ControlPage,
        ManagePage
    }
}
