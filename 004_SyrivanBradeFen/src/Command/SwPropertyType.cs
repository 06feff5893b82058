/*
 * Counts run 0 to 2 implicitly; BatteryLevel stands apart at 0x80.
 */
namespace Syrivan.BradeFen.Command
{
    public enum SwPropertyType
    {
        TargetCount = 0,
        LevelCount,
        SceneCount,
        BatteryLevel = 0x80,
    }
}
