/*
 * Loads the page's XAML at runtime, then binds three named accordion controls from the loaded tree
 * to the page's fields.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Syrivan.Smart.Views
{
    public partial class ManageGroupConfigurePage : ContentPage
    {
        private void __InitComponentRuntime ()
        {
            Xamarin.Forms.Xaml.Extensions.LoadFromXaml (this, typeof(global::Syrivan.Smart.Views.ManageGroupConfigurePage));
            // These lookups must follow the load, because FindByName searches the element tree
            // that LoadFromXaml builds.
            ConfigurationAccordionView = this.FindByName<Xamarin.CustomControls.AccordionView> ("ConfigurationAccordionView");
            BaseAccordionItemView = this.FindByName<Xamarin.CustomControls.AccordionItemView> ("BaseAccordionItemView");
            MotionSensorAccordionItemView = this.FindByName<Xamarin.CustomControls.AccordionItemView> ("MotionSensorAccordionItemView");
        }
    }
}
