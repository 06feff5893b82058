// Stand-in for Plugin.DeviceOrientation: keeps the orientation and its lock in memory.
using Plugin.DeviceOrientation.Abstractions;

namespace Plugin.DeviceOrientation.Abstractions
{
    public enum DeviceOrientations
    {
        Undefined,
        Landscape,
        Portrait,
        LandscapeFlipped,
        PortraitFlipped
    }

    public interface IDeviceOrientation
    {
        DeviceOrientations CurrentOrientation { get; }

        void LockOrientation(DeviceOrientations orientation);

        void UnlockOrientation();
    }
}

namespace Plugin.DeviceOrientation
{
    public static class CrossDeviceOrientation
    {
        public static IDeviceOrientation Current { get; } = new DeviceOrientationState();
    }

    public class DeviceOrientationState : IDeviceOrientation
    {
        /// <summary>The way the phone is held; a locked screen keeps showing LockedOrientation.</summary>
        public DeviceOrientations CurrentOrientation { get; set; } = DeviceOrientations.Portrait;

        public bool IsLocked { get; private set; }

        public DeviceOrientations LockedOrientation { get; private set; }

        public void LockOrientation(DeviceOrientations orientation)
        {
            IsLocked = true;
            LockedOrientation = orientation;
        }

        public void UnlockOrientation()
        {
            IsLocked = false;
        }
    }
}
