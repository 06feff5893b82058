// Stand-in for the SfComboBox of Syncfusion.SfComboBox.XForms: a bindable item list and a selected item.
using System.Collections;
using Xamarin.Forms;

namespace Syncfusion.XForms.ComboBox
{
    public class SfComboBox : View
    {
        public static readonly BindableProperty ComboBoxSourceProperty =
            BindableProperty.Create(nameof(ComboBoxSource), typeof(IEnumerable), typeof(SfComboBox));

        public static readonly BindableProperty SelectedItemProperty =
            BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(SfComboBox), null, BindingMode.TwoWay);

        public IEnumerable ComboBoxSource
        {
            get => (IEnumerable)GetValue(ComboBoxSourceProperty);
            set => SetValue(ComboBoxSourceProperty, value);
        }

        public object SelectedItem
        {
            get => GetValue(SelectedItemProperty);
            set => SetValue(SelectedItemProperty, value);
        }
    }
}
