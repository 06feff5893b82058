// Stand-in for the namespace Syncfusion.SfComboBox.XForms, which the app only imports (a using needs one type in it).
namespace Syncfusion.SfComboBox.XForms
{
    public static class ComboBoxNamespaceMarker
    {
    }
}
