/*
 * A Xamarin.Forms content view for configuring a luminance sensor; its layout comes from a XAML
 * file compiled at build time, and its ViewModel property gives typed access to the
 * BindingContext.
 */
namespace Syrivan.Smart.Views {
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;
    
    
    [Xamarin.Forms.Xaml.XamlFilePathAttribute("Views\\ManageDeviceConfigureKmLuminanceSensorView.xaml")]
    [Xamarin.Forms.Xaml.XamlCompilationAttribute(Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
    public partial class ManageDeviceConfigureKmLuminanceSensorView : Xamarin.Forms.ContentView {
        
        public Syrivan.Smart.ViewModels.ManageDeviceConfigureKmLuminanceSensorViewModel ViewModel
        {
            get
            {
                // The as cast yields null, rather than throwing, when no context is set or it is
                // another type.
                return BindingContext as Syrivan.Smart.ViewModels.ManageDeviceConfigureKmLuminanceSensorViewModel;
            }
            set
            {
                BindingContext = value;
            }
        }
        
        public ManageDeviceConfigureKmLuminanceSensorView() {
            // Builds the XAML-declared controls, so they exist only after this call.
            this.InitializeComponent();
        }
    }
}
