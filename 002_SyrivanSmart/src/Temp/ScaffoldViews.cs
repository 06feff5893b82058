// TEMPORARY scaffold: delete this file when the two XAML files are written.
namespace Syrivan.Smart.Views
{
    public partial class ManageGroupConfigurePage
    {
        private void InitializeComponent() { }
        private Xamarin.CustomControls.AccordionView ConfigurationAccordionView;
        private Xamarin.CustomControls.AccordionItemView BaseAccordionItemView;
        private Xamarin.CustomControls.AccordionItemView MotionSensorAccordionItemView;
    }
}
namespace Syrivan.Smart.Views
{
    public partial class ManageGroupDeviceAddPage { private void TbDeviceLocator_Clicked(object sender, System.EventArgs e) { } }
}
