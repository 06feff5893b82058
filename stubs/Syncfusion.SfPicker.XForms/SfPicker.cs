// Stands in for Syncfusion's SfPicker (Syncfusion.SfPicker.XForms): a dialog picker with a footer, headless.
using System.Collections;
using Xamarin.Forms;

namespace Syncfusion.SfPicker.XForms
{
    /// <summary>
    /// While open it shows its footer (the page's own buttons); the user's choice is SelectedItem.
    /// </summary>
    public class SfPicker : ContentView
    {
        public static readonly BindableProperty IsOpenProperty = BindableProperty.Create(nameof(IsOpen), typeof(bool), typeof(SfPicker), false,
            propertyChanged: (bindable, oldValue, newValue) => ((SfPicker)bindable).Content = (bool)newValue ? ((SfPicker)bindable).FooterView : null);

        /// <summary>
        /// Nothing here lists ItemsSource or shows HeaderText, and SelectedItem takes any value;
        /// Syncfusion's picker shows both in its dialog and selects from the items.
        /// </summary>
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(SfPicker));

        public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(SfPicker), defaultBindingMode: BindingMode.TwoWay);

        public static readonly BindableProperty HeaderTextProperty = BindableProperty.Create(nameof(HeaderText), typeof(string), typeof(SfPicker));

        public bool IsOpen
        {
            get => (bool)GetValue(IsOpenProperty);
            set => SetValue(IsOpenProperty, value);
        }

        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public object SelectedItem
        {
            get => GetValue(SelectedItemProperty);
            set => SetValue(SelectedItemProperty, value);
        }

        public string HeaderText
        {
            get => (string)GetValue(HeaderTextProperty);
            set => SetValue(HeaderTextProperty, value);
        }

        public View FooterView { get; set; }
    }
}
