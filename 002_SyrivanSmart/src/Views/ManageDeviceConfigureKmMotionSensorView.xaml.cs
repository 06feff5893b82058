/*
 * Code-behind for a Xamarin.Forms content view whose XAML is compiled, exposing its binding
 * context as a typed view model.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Syrivan.Smart.ViewModels;

namespace Syrivan.Smart.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ManageDeviceConfigureKmMotionSensorView : ContentView
    {
        public ManageDeviceConfigureKmMotionSensorViewModel ViewModel
        {
            // Returns null when the binding context is unset or holds another type, because the
            // cast uses as.
            get => BindingContext as ManageDeviceConfigureKmMotionSensorViewModel;
            set => BindingContext = value;
        }

        public ManageDeviceConfigureKmMotionSensorView()
        {
            InitializeComponent();
        }
    }
}
