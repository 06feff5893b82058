/*
 * Plain data record for a device profile: a name, a default icon, power, control and grouping
 * flags, and a set of Km flags, with no logic of its own.
 */
namespace Syrivan.Smart.Models
{
    public class ProfileInformation
    {
        public string Name { get; set; }
        public string DefaultIcon { get; set; }
        public bool IsLowPower { get; set; }
        public bool IsControllable { get; set; }
        public bool IsGroupable { get; set; }
        public bool KmBase { get; set; }
        public bool KmLight { get; set; }
        public bool KmLightInterface { get; set; }
        public bool KmDaliLightInterface { get; set; }
        public bool KmSwitch { get; set; }
        public bool KmSwitchInterface { get; set; }
        public bool KmMotionSensor { get; set; }
        public bool KmLuminanceSensor { get; set; }
    }
}
