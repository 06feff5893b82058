// Stand-in for Syncfusion.SfBusyIndicator.XForms: the busy animation's settings; it shows nothing.
using Xamarin.Forms;

namespace Syncfusion.SfBusyIndicator.XForms
{
    public class SfBusyIndicator : View
    {
        public AnimationTypes AnimationType { get; set; }

        public double Duration { get; set; }

        /// <summary>
        /// A plain property here, so a binding cannot target it, unlike the bindable IsBusy of
        /// Syncfusion's busy indicator.
        /// </summary>
        public bool IsBusy { get; set; }

        public Color TextColor { get; set; }

        public double ViewBoxWidth { get; set; }

        public double ViewBoxHeight { get; set; }
    }

    public enum AnimationTypes
    {
        ECG
    }
}
