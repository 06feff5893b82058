using System.Windows.Input;
using Xamarin.Forms;

namespace Syrivan.Smart.Common
{
    /// <summary>
    /// Runs Command when the element is pressed; the platform renderer raises the press.
    /// </summary>
    public class PressedGestureRecognizer : GestureRecognizer
    {
        public static readonly BindableProperty CommandProperty =
            BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(PressedGestureRecognizer));

        public ICommand Command
        {
            get => (ICommand)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }
    }
}
