/*
 * While this page is visible, it disables MainPage gestures and locks the device to portrait
 * orientation. When the page disappears, it restores both settings in the reverse order.
 */
using Syrivan.Smart.Helpers;
using Syrivan.Smart.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Syrivan.Smart.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AboutPage : ContentPage
    {
        public AboutPage()
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            App.GetMainPage().IsGestureEnabled = false;
            DeviceOrientationHelper.LockOrientation(Plugin.DeviceOrientation.Abstractions.DeviceOrientations.Portrait);
        }

        protected override void OnDisappearing()
        {
            DeviceOrientationHelper.UnlockOrientation();
            App.GetMainPage().IsGestureEnabled = true;

            base.OnDisappearing();
        }
    }
}
