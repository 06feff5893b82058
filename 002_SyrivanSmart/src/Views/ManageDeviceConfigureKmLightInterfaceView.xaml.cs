/*
 * A XAML-compiled Xamarin.Forms view that exposes its binding context as a typed view model for
 * the KM light interface configuration screen.
 */
using Syrivan.Smart.ViewModels;
using Xamarin.Forms.Xaml;

namespace Syrivan.Smart.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ManageDeviceConfigureKmLightInterfaceView
    {
        public ManageDeviceConfigureKmLightInterfaceViewModel ViewModel
        {
            // Returns null when the binding context is unset or holds another type, because of the
            // as cast.
            get => BindingContext as ManageDeviceConfigureKmLightInterfaceViewModel;
            set => BindingContext = value;
        }

        public ManageDeviceConfigureKmLightInterfaceView()
        {
            InitializeComponent();
        }
    }
}
