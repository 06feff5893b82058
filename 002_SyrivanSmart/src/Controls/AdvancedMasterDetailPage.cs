/*
 * Extends the Xamarin.Forms master-detail page with a bindable integer DrawerWidth that defaults
 * to 200. The property can be set or bound from XAML like any other bindable property.
 */
using Xamarin.Forms;

namespace Syrivan.Smart.Controls
{
    public class AdvancedMasterDetailPage : MasterDetailPage
    {
        /// <summary>
        /// The property-changed callback is empty, so setting a new width runs no code in this
        /// class.
        /// </summary>
        public static readonly BindableProperty DrawerWidthProperty =
           BindableProperty.Create("DrawerWidth", typeof(int), typeof(AdvancedMasterDetailPage), DefaultDrawerWidth, BindingMode.OneWay, null, (bindable, oldValue, newValue) =>
           {
           });

        private const int DefaultDrawerWidth = 200;

        public int DrawerWidth
        {
            get
            {
                return (int)GetValue(DrawerWidthProperty);
            }
            set
            {
                SetValue(DrawerWidthProperty, value);
            }
        }
    }
}
