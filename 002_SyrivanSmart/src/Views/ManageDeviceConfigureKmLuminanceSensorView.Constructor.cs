/*
 * Code-behind for a Xamarin.Forms content view whose XAML layout is compiled at build time.
 */
using Syrivan.Smart.Components;
using Syrivan.Smart.Interfaces;
using Syrivan.Smart.Services;
using Syrivan.Smart.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using static Syrivan.Smart.ViewModels.ManageDeviceConfigureKmLuminanceSensorViewModel;

namespace Syrivan.Smart.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ManageDeviceConfigureKmLuminanceSensorView : ContentView
    {
        #region Constructors
        public ManageDeviceConfigureKmLuminanceSensorView()
        {
            // Builds the XAML-defined element tree, so any added setup that touches named elements
            // must come after this call.
            InitializeComponent();
        }
        #endregion
    }
}
