using System;

namespace Syrivan.Smart.Models
{
    /// <summary>
    /// One point of level statistics. It is either a single sample or an aggregate over the span
    /// from RangeStart to RangeEnd.
    /// </summary>
    public class StatisticsRecord
    {
        public DateTime Time { get; }
        public DateTime RangeStart { get; }
        public DateTime RangeEnd { get; }
        public int AverageLevel { get; }
        public int MinimumLevel { get; }
        public int MaximumLevel { get; }
        public int DutyRatio { get; }

        // Get the average level with the duty ratio considered.
        // For example, assume the duty ratio is 50%, and the average level is 500 (%).
        // The averaged level with the duty ratio considered would be 1000 (%) in that case.
        public int AverageLevelWithDuty => (int)(AverageLevel / (DutyRatio * 0.01));

        /// <summary>
        /// Single-sample form: the time and both range ends are the same instant, and the minimum,
        /// maximum and duty ratio stay at 0.
        /// </summary>
        public StatisticsRecord(DateTime time, int averageLevel)
        {
            Time = RangeStart = RangeEnd = time;
            AverageLevel = averageLevel;
        }

        /// <summary>
        /// Aggregate form. The duty ratio is a percentage, e.g. 50 means half of the range.
        /// </summary>
        public StatisticsRecord(DateTime time, DateTime rangeStart, DateTime rangeEnd, int averageLevel, int minimumLevel, int maximumLevel, int dutyRatio)
        {
            Time = time;
            RangeStart = rangeStart;
            RangeEnd = rangeEnd;
            AverageLevel = averageLevel;
            MinimumLevel = minimumLevel;
            MaximumLevel = maximumLevel;
            DutyRatio = dutyRatio;
        }
    }
}
