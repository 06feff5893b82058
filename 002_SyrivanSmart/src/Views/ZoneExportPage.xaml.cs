/*
 * Shows the zone export view in portrait with main-page gestures turned off while it is visible;
 * closing pops it off the navigation stack, and tapping the token label runs the view model's
 * token command.
 */
using Syrivan.Smart.ViewModels;
using Plugin.DeviceOrientation.Abstractions;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Syrivan.Smart.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ZoneExportPage : ContentPage
    {
        public ZoneExportViewModel ViewModel => BindingContext as ZoneExportViewModel;

        public ZoneExportPage()
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Turned back on in OnDisappearing, so these two calls must stay paired.
            App.GetMainPage().IsGestureEnabled = false;
            Helpers.DeviceOrientationHelper.LockOrientation(DeviceOrientations.Portrait);
        }

        protected override void OnDisappearing()
        {
            // Undoes the OnAppearing steps in reverse order.
            Helpers.DeviceOrientationHelper.UnlockOrientation();
            App.GetMainPage().IsGestureEnabled = true;

            base.OnDisappearing();
        }

        void OnCloseRequested(object sender, EventArgs e)
        {
            Navigation.PopAsync();
        }

        void TokenLabel_Tapped(object sender, EventArgs e)
        {
            ViewModel.TokenTapCommand.Execute(null);
        }
    }
}
