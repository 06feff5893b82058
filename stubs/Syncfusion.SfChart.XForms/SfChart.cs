// Stand-in for Syncfusion.SfChart.XForms: the chart, axes, series and behaviours the statistics graph pages declare; it draws nothing.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Xamarin.Forms;

namespace Syncfusion.SfChart.XForms
{
    public class SfChart : View
    {
        public SfChart()
        {
            Series.CollectionChanged += Series_CollectionChanged;
        }

        public event EventHandler<ChartSelectionChangingEventArgs> SelectionChanging;

        public ChartAxis PrimaryAxis { get; set; }

        public ChartAxis SecondaryAxis { get; set; }

        public ChartLegend Legend { get; set; }

        public bool SideBySideSeriesPlacement { get; set; } = true;

        public ObservableCollection<ChartSeries> Series { get; } = new ObservableCollection<ChartSeries>();

        public IList<ChartBehavior> ChartBehaviors { get; } = new List<ChartBehavior>();

        /// <summary>
        /// Plays the user's tap on a data point, as the phone does: a series that allows data point
        /// selection raises SelectionChanging with the point's index.
        /// </summary>
        public void TapDataPoint(ChartSeries series, int dataPointIndex)
        {
            if (series.EnableDataPointSelection)
            {
                // Cancel set by a handler is ignored here. The real chart then keeps its previous
                // selection.
                SelectionChanging?.Invoke(this, new ChartSelectionChangingEventArgs(dataPointIndex));
            }
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            foreach (ChartSeries series in Series)
            {
                SetInheritedBindingContext(series, BindingContext);
            }
        }

        private void Series_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (ChartSeries series in e.NewItems)
                {
                    SetInheritedBindingContext(series, BindingContext);
                }
            }
        }
    }

    public class ChartSelectionChangingEventArgs : EventArgs
    {
        public ChartSelectionChangingEventArgs(int selectedDataPointIndex)
        {
            SelectedDataPointIndex = selectedDataPointIndex;
        }

        public bool Cancel { get; set; }

        public int SelectedDataPointIndex { get; }
    }

    public class ChartLegend
    {
        public bool ToggleSeriesVisibility { get; set; }
    }

    public abstract class ChartBehavior
    {
    }

    public class ChartTrackballBehavior : ChartBehavior
    {
        public bool ShowLabel { get; set; }

        public bool ShowLine { get; set; }

        public TrackballLabelDisplayMode LabelDisplayMode { get; set; }
    }

    public enum TrackballLabelDisplayMode
    {
        FloatAllPoints
    }
}
