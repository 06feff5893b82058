// Stand-in for Syncfusion's check box and radio buttons (Syncfusion.Buttons.XForms): a checked state bound two-way, radio groups exclusive.
using System.Linq;
using Xamarin.Forms;

namespace Syncfusion.XForms.Buttons
{
    public class ToggleButton : View
    {
        public static readonly BindableProperty IsCheckedProperty = BindableProperty.Create(nameof(IsChecked), typeof(bool), typeof(ToggleButton), false, BindingMode.TwoWay,
            propertyChanged: UncheckRadioSiblings);

        public static readonly BindableProperty CheckedColorProperty = BindableProperty.Create(nameof(CheckedColor), typeof(Color), typeof(ToggleButton), Color.Default);

        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(ToggleButton), null);

        public bool IsChecked
        {
            get => (bool)GetValue(IsCheckedProperty);
            set => SetValue(IsCheckedProperty, value);
        }

        public Color CheckedColor
        {
            get => (Color)GetValue(CheckedColorProperty);
            set => SetValue(CheckedColorProperty, value);
        }

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        /// <summary>
        /// Checking a button of a radio group unchecks the others in it.
        /// </summary>
        private static void UncheckRadioSiblings(BindableObject bindable, object oldValue, object newValue)
        {
            if ((bool)newValue && bindable is SfRadioButton button && button.Parent is SfRadioGroup group)
            {
                foreach (var other in group.Children.OfType<SfRadioButton>().Where(x => x != button))
                    other.IsChecked = false;
            }
        }
    }

    public class SfCheckBox : ToggleButton
    {
    }

    public class SfRadioButton : ToggleButton
    {
    }

    public class SfRadioGroup : StackLayout
    {
    }
}
