/*
 * Config kinds are grouped by their high nibble, from Targets 0x20 through the 0x90 clock group.
 */
namespace Syrivan.BradeFen.Command
{
    public enum SwConfigType
    {
        Targets = 0x20,
        Levels1 = 0x40,
        Levels2,
        Scenes = 0x60,
        Schedules = 0x70,

        Time = 0x80,
        RTCDate = 0x90,
        RTCTime,
        RTCWeekDay,
        RTCAlarmSet,
        RTCAlarmClear,

        /// <summary>
        /// These continue the implicit count after RTCAlarmClear 0x94, so they are 0x95 to 0x97;
        /// inserting a member above would renumber them.
        /// </summary>
        SceneAlarmDate,
        SceneAlarmWeekDay,
        SceneAlarmTime,
    }
}
