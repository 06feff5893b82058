/*
 * Xamarin.Forms content view whose typed ViewModel property reads and writes BindingContext, so
 * XAML bindings and code share one view model object.
 */
using Syrivan.Smart.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Syrivan.Smart.Views {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ManageDeviceConfigureKmSwitchView : ContentView {
        public ManageDeviceConfigureKmSwitchViewModel ViewModel {
            // The as cast yields null when BindingContext is unset or holds another type.
            get => BindingContext as ManageDeviceConfigureKmSwitchViewModel;
            set => BindingContext = value;
        }

        public ManageDeviceConfigureKmSwitchView() {
            InitializeComponent();
        }
    }
}
