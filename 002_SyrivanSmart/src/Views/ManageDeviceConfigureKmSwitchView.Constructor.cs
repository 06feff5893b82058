/*
 * Code-behind for the switch configuration view, whose constructor only loads its compiled XAML
 * layout.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Syrivan.Smart.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ManageDeviceConfigureKmSwitchView : ContentView
	{
        public ManageDeviceConfigureKmSwitchView()
		{
            InitializeComponent();
		}
	}
}
