// Stand-in for the axes of Syncfusion.SfChart.XForms, with the settings the statistics graph pages give them.
using Xamarin.Forms;

namespace Syncfusion.SfChart.XForms
{
    /// <summary>
    /// These are plain properties here, while the real axis settings are bindable.
    /// </summary>
    public abstract class ChartAxis
    {
        public ChartAxisTitle Title { get; set; }

        public ChartAxisLabelStyle LabelStyle { get; set; }

        public bool ShowTrackballInfo { get; set; }

        public EdgeLabelsDrawingMode EdgeLabelsDrawingMode { get; set; }
    }

    public class DateTimeAxis : ChartAxis
    {
        public double Interval { get; set; }

        public DateTimeIntervalType IntervalType { get; set; }
    }

    public class NumericalAxis : ChartAxis
    {
        public double Minimum { get; set; }

        public double Maximum { get; set; }
    }

    public class ChartAxisTitle
    {
        public string Text { get; set; }

        public FontAttributes FontAttributes { get; set; }
    }

    public class ChartAxisLabelStyle
    {
        public string LabelFormat { get; set; }
    }

    public enum EdgeLabelsDrawingMode
    {
        Shift
    }

    public enum DateTimeIntervalType
    {
        Hours,
        Days
    }
}
