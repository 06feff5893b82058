/*
 * Code-behind for a compiled XAML view that exposes its BindingContext as a typed view model.
 */
using Syrivan.Smart.ViewModels;
using Xamarin.Forms.Xaml;

namespace Syrivan.Smart.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ManageDeviceConfigureKmBaseView
    {
        public ManageDeviceConfigureKmBaseViewModel ViewModel
        {
            // Yields null if the context is unset or holds another type.
            get => BindingContext as ManageDeviceConfigureKmBaseViewModel;
            set => BindingContext = value;
        }

        public ManageDeviceConfigureKmBaseView()
        {
            InitializeComponent();
        }
    }
}
