/*
 * Locks and unlocks screen orientation with one counter shared by all callers, so the orientation
 * is released only after every lock has been matched by an unlock.
 */
using Plugin.DeviceOrientation;
using Plugin.DeviceOrientation.Abstractions;

namespace Syrivan.Smart.Helpers
{
    public static class DeviceOrientationHelper
    {
        public static void LockOrientation(DeviceOrientations? orientation = null)
        {
            ++lockCount;
            if (orientation == null)
            {
                CrossDeviceOrientation.Current.LockOrientation(
                    CrossDeviceOrientation.Current.CurrentOrientation);
            }
            else
            {
                CrossDeviceOrientation.Current.LockOrientation((DeviceOrientations)orientation);
            }
        }

        /// <summary>
        /// Two locks followed by one unlock leave the screen locked, and the second unlock brings
        /// the count to 0 and releases it. Extra unlocks keep the count at 0 and call
        /// UnlockOrientation again.
        /// </summary>
        public static void UnlockOrientation()
        {
            if (lockCount > 0)
            {
                --lockCount;
            }

            if (lockCount == 0)
            {
                CrossDeviceOrientation.Current.UnlockOrientation();
            }
        }

        #region Private Fields

        private static int lockCount = 0;

        #endregion
    }
}
