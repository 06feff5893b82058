/*
 * Code-behind for a Xamarin.Forms view that exposes its BindingContext as a typed view model.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Syrivan.Zdb;

using Syrivan.Smart.ViewModels;

namespace Syrivan.Smart.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ManageDeviceConfigureKmLightView : ContentView
    {
        #region Property

        public ManageDeviceConfigureKmLightViewModel ViewModel
        {
            // The as cast yields null when BindingContext is unset or another type.
            get { return BindingContext as ManageDeviceConfigureKmLightViewModel; }
            set { BindingContext = value; }
        }

        #endregion

        #region Constructors

        public ManageDeviceConfigureKmLightView()
        {
            // Builds the elements declared in XAML.
            InitializeComponent();
        }

        #endregion
    }
}
