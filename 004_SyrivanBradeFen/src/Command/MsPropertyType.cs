/*
 * DetectedModel is 0, followed by four Test properties numbered 1 to 4.
 */
namespace Syrivan.BradeFen.Command
{
    public enum MsPropertyType
    {
        DetectedModel = 0,

        TestEnabled = 1,

        TestModel = 2,

        TestSensitivity = 3,

        TestTarget = 4,
    }
}
