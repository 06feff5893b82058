namespace Syrivan.Smart.Helpers
{
    /// <summary>
    /// The member names are part of the signal strength icon resource paths.
    /// </summary>
    public enum SignalStrengthLevel
    {
        Zero,
        VeryLow,
        Low,
        Medium,
        High,
        VeryHigh
    }
}
