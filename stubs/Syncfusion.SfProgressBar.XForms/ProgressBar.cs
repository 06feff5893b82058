// Stand-in for Syncfusion.SfProgressBar.XForms: circular and linear bars with a bindable Progress; Content is hosted as a child.
using Xamarin.Forms;

namespace Syncfusion.XForms.ProgressBar
{
    public abstract class ProgressBarBase : ContentView
    {
        public static readonly BindableProperty ProgressProperty =
            BindableProperty.Create(nameof(Progress), typeof(double), typeof(ProgressBarBase), 0d);

        public double Progress
        {
            get => (double)GetValue(ProgressProperty);
            set => SetValue(ProgressProperty, value);
        }
    }

    public class SfCircularProgressBar : ProgressBarBase
    {
        public double IndicatorOuterRadius { get; set; }

        public double IndicatorInnerRadius { get; set; }

        public double TrackOuterRadius { get; set; }

        public double TrackInnerRadius { get; set; }
    }

    public class SfLinearProgressBar : ProgressBarBase
    {
    }
}
