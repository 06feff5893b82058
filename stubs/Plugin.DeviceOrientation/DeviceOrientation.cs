// Stand-in for Plugin.DeviceOrientation: the phone is held upright, and a lock changes nothing here.
using Plugin.DeviceOrientation.Abstractions;

namespace Plugin.DeviceOrientation.Abstractions
{
    public enum DeviceOrientations
    {
        Portrait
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
        public DeviceOrientations CurrentOrientation { get; } = DeviceOrientations.Portrait;

        /// <summary>
        /// LockOrientation and UnlockOrientation do nothing here, unlike Plugin.DeviceOrientation,
        /// which fixes or frees the screen rotation.
        /// </summary>
        public void LockOrientation(DeviceOrientations orientation)
        {
        }

        public void UnlockOrientation()
        {
        }
    }
}
