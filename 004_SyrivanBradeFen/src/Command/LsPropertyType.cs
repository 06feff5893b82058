/*
 * DetectedModel and the Test properties are 0 to 2; RealtimeValue jumps to 0x10.
 */
namespace Syrivan.BradeFen.Command
{
    public enum LsPropertyType
    {
        DetectedModel = 0,
        TestEnabled = 1,
        TestModel = 2,
        RealtimeValue = 0x10,
    };
}
