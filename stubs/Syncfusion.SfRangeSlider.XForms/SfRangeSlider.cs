// Stand-in for Syncfusion.SfRangeSlider.XForms: the slider's bindable settings; Value, RangeStart and RangeEnd bind two-way.
using System.Collections.ObjectModel;
using Xamarin.Forms;

namespace Syncfusion.SfRangeSlider.XForms
{
    public class SfRangeSlider : View
    {
        /// <summary>
        /// Nothing here snaps Value, RangeStart or RangeEnd to StepFrequency, keeps them within
        /// Minimum and Maximum or keeps RangeStart at most RangeEnd; the Syncfusion slider does so
        /// as its thumbs are dragged.
        /// </summary>
        public static readonly BindableProperty ValueProperty =
            BindableProperty.Create(nameof(Value), typeof(double), typeof(SfRangeSlider), 0d, BindingMode.TwoWay);

        public static readonly BindableProperty RangeStartProperty =
            BindableProperty.Create(nameof(RangeStart), typeof(double), typeof(SfRangeSlider), 0d, BindingMode.TwoWay);

        public static readonly BindableProperty RangeEndProperty =
            BindableProperty.Create(nameof(RangeEnd), typeof(double), typeof(SfRangeSlider), 0d, BindingMode.TwoWay);

        public static readonly BindableProperty MinimumProperty =
            BindableProperty.Create(nameof(Minimum), typeof(double), typeof(SfRangeSlider), 0d);

        public static readonly BindableProperty MaximumProperty =
            BindableProperty.Create(nameof(Maximum), typeof(double), typeof(SfRangeSlider), 100d);

        public static readonly BindableProperty StepFrequencyProperty =
            BindableProperty.Create(nameof(StepFrequency), typeof(double), typeof(SfRangeSlider), 1d);

        public static readonly BindableProperty TickFrequencyProperty =
            BindableProperty.Create(nameof(TickFrequency), typeof(double), typeof(SfRangeSlider), 1d);

        public static readonly BindableProperty ShowRangeProperty =
            BindableProperty.Create(nameof(ShowRange), typeof(bool), typeof(SfRangeSlider), false);

        public static readonly BindableProperty ShowValueLabelProperty =
            BindableProperty.Create(nameof(ShowValueLabel), typeof(bool), typeof(SfRangeSlider), false);

        public static readonly BindableProperty ShowCustomLabelProperty =
            BindableProperty.Create(nameof(ShowCustomLabel), typeof(bool), typeof(SfRangeSlider), false);

        public static readonly BindableProperty ToolTipPrecisionProperty =
            BindableProperty.Create(nameof(ToolTipPrecision), typeof(int), typeof(SfRangeSlider), 0);

        public static readonly BindableProperty OrientationProperty =
            BindableProperty.Create(nameof(Orientation), typeof(Orientation), typeof(SfRangeSlider), Orientation.Horizontal);

        public double Value
        {
            get => (double)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public double RangeStart
        {
            get => (double)GetValue(RangeStartProperty);
            set => SetValue(RangeStartProperty, value);
        }

        public double RangeEnd
        {
            get => (double)GetValue(RangeEndProperty);
            set => SetValue(RangeEndProperty, value);
        }

        public double Minimum
        {
            get => (double)GetValue(MinimumProperty);
            set => SetValue(MinimumProperty, value);
        }

        public double Maximum
        {
            get => (double)GetValue(MaximumProperty);
            set => SetValue(MaximumProperty, value);
        }

        public double StepFrequency
        {
            get => (double)GetValue(StepFrequencyProperty);
            set => SetValue(StepFrequencyProperty, value);
        }

        public double TickFrequency
        {
            get => (double)GetValue(TickFrequencyProperty);
            set => SetValue(TickFrequencyProperty, value);
        }

        public bool ShowRange
        {
            get => (bool)GetValue(ShowRangeProperty);
            set => SetValue(ShowRangeProperty, value);
        }

        public bool ShowValueLabel
        {
            get => (bool)GetValue(ShowValueLabelProperty);
            set => SetValue(ShowValueLabelProperty, value);
        }

        public bool ShowCustomLabel
        {
            get => (bool)GetValue(ShowCustomLabelProperty);
            set => SetValue(ShowCustomLabelProperty, value);
        }

        public int ToolTipPrecision
        {
            get => (int)GetValue(ToolTipPrecisionProperty);
            set => SetValue(ToolTipPrecisionProperty, value);
        }

        public Orientation Orientation
        {
            get => (Orientation)GetValue(OrientationProperty);
            set => SetValue(OrientationProperty, value);
        }

        public ObservableCollection<Items> CustomLabels { get; } = new ObservableCollection<Items>();
    }

    public class Items
    {
        public string Label { get; set; }

        public double Value { get; set; }
    }

    public enum Orientation
    {
        Horizontal,
        Vertical
    }
}
