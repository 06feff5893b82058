// Stand-in for the series of Syncfusion.SfChart.XForms; the chart hands them its BindingContext so ItemsSource bindings resolve.
using Xamarin.Forms;

namespace Syncfusion.SfChart.XForms
{
    public abstract class ChartSeries : BindableObject
    {
        public static readonly BindableProperty ItemsSourceProperty =
            BindableProperty.Create(nameof(ItemsSource), typeof(object), typeof(ChartSeries));

        public object ItemsSource
        {
            get => GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        /// <summary>
        /// Only ItemsSource is bindable here, while the real series binds these too.
        /// </summary>
        public string Label { get; set; }

        public string XBindingPath { get; set; }

        public bool EnableDataPointSelection { get; set; }

        public bool IsVisible { get; set; } = true;
    }

    public abstract class XyDataSeries : ChartSeries
    {
        public string YBindingPath { get; set; }
    }

    public class SplineSeries : XyDataSeries
    {
        public SplineType SplineType { get; set; }
    }

    public class ColumnSeries : XyDataSeries
    {
        public double Width { get; set; }
    }

    public class SplineRangeAreaSeries : ChartSeries
    {
        public string High { get; set; }

        public string Low { get; set; }

        public SplineType SplineType { get; set; }
    }

    public enum SplineType
    {
        Monotonic
    }
}
