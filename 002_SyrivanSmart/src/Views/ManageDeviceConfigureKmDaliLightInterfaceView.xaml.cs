/*
 * Code-behind for a view in which a broadcast switch controls the slave-address up-down control;
 * the view model is reached through the binding context.
 */
using Syncfusion.XForms.Buttons;
using Syncfusion.XForms.ComboBox;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace Syrivan.Smart.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ManageDeviceConfigureKmDaliLightInterfaceView : ContentView
    {
        public ViewModels.ManageDeviceConfigureKmDaliLightInterfaceViewModel ViewModel
        {
            // The as-cast yields null when BindingContext holds any other type.
            get { return BindingContext as ViewModels.ManageDeviceConfigureKmDaliLightInterfaceViewModel; }
            set { BindingContext = value; }
        }

        public ManageDeviceConfigureKmDaliLightInterfaceView()
        {
            InitializeComponent();
        }

        private void BroadcastOnOff(object sender, ToggledEventArgs e)
        {
            if (BroadcastSwitch.IsToggled)
            {
                // While broadcast is on, the address stays at 255 and cannot be edited.
                DaliSlaveAddressUpDown.Value = 255;
                DaliSlaveAddressUpDown.IsEnabled = false;
            }
            else if (! BroadcastSwitch.IsToggled)
            {
                // Switching broadcast off resets the address to 0 rather than restoring an earlier
                // value.
                DaliSlaveAddressUpDown.Value = 0;
                DaliSlaveAddressUpDown.IsEnabled = true;
            }
        }
    }
}
