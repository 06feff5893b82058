/*
 * Maps raw signal readings onto SignalStrengthLevel steps, with one method for negative RSSI
 * values and one for a percentage.
 */
namespace Syrivan.Smart.Helpers
{
    public static class SignalStrengthHelper
    {
        public static SignalStrengthLevel QuantizeRssi(int rssi)
        {
            // The steps are 10 wide with an inclusive lower bound. For example, -85 gives Low and
            // -60 or above gives VeryHigh, while -100 or anything lower gives Zero.
            if (rssi > -100 && rssi < -90)
                return SignalStrengthLevel.VeryLow;
            else if (rssi >= -90 && rssi < -80)
                return SignalStrengthLevel.Low;
            else if (rssi >= -80 && rssi < -70)
                return SignalStrengthLevel.Medium;
            else if (rssi >= -70 && rssi < -60)
                return SignalStrengthLevel.High;
            else if (rssi >= -60)
                return SignalStrengthLevel.VeryHigh;
            else
                return SignalStrengthLevel.Zero;
        }

        public static SignalStrengthLevel QuantizePercent(int level)
        {
            // The steps are 20 wide. For example, 45 gives Medium and 80 or more, even above 100,
            // gives VeryHigh, while 0 or a negative value gives Zero.
            if (level > 0 && level < 20)
                return SignalStrengthLevel.VeryLow;
            else if (level >= 20 && level < 40)
                return SignalStrengthLevel.Low;
            else if (level >= 40 && level < 60)
                return SignalStrengthLevel.Medium;
            else if (level >= 60 && level < 80)
                return SignalStrengthLevel.High;
            else if (level >= 80)
                return SignalStrengthLevel.VeryHigh;
            else
                return SignalStrengthLevel.Zero;
        }
    }
}
