/*
 * The category passed first to LogService.Write; Bluetooth is the zero value.
 */
namespace Syrivan.Smart.Services
{
    public enum LogType
    {
        Bluetooth,
        MeshService,
        UI
    }
}
