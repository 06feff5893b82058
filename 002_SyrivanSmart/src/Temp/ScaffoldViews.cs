// TEMPORARY scaffold: delete this file when the two XAML files are written.
namespace Syrivan.Smart.Views
{
    public partial class ManageDeviceConfigureKmSwitchView { private void InitializeComponent() { } }
}
