/*
 * Code-behind for a portrait-locked scanning page: focusing the token entry pauses the scan,
 * tapping the scanner overlay resumes it, and main-page gestures are off while it shows.
 */
using Syrivan.Smart.ViewModels;
using System;
using Syrivan.Smart.Localization;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Syrivan.Smart.Helpers;
using Plugin.DeviceOrientation.Abstractions;

namespace Syrivan.Smart.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ZoneImportPage : ContentPage
    {
        /// <summary>
        /// Yields null unless BindingContext is a ZoneImportViewModel.
        /// </summary>
        public ZoneImportViewModel ViewModel => BindingContext as ZoneImportViewModel;

        public ZoneImportPage()
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Turned off here and back on in OnDisappearing, so the two overrides must stay
            // paired.
            App.GetMainPage().IsGestureEnabled = false;
            DeviceOrientationHelper.LockOrientation(DeviceOrientations.Portrait);
        }

        protected override void OnDisappearing()
        {
            // Undoes OnAppearing in reverse order before the base call.
            DeviceOrientationHelper.UnlockOrientation();
            App.GetMainPage().IsGestureEnabled = true;
            base.OnDisappearing();
        }

        void OnCloseRequested(object sender, EventArgs e)
        {
            Navigation.PopAsync();
        }

        private void ZoneTokenEntry_Focused(object sender, FocusEventArgs e)
        {
            // The overlay tap below is the only shown way to resume.
            ViewModel.PauseScanCommand.Execute(null);
        }

        private void ZXingDefaultOverlay_Tapped(object sender, EventArgs e)
        {
            ViewModel.ResumeScanCommand.Execute(null);
        }
    }
}
