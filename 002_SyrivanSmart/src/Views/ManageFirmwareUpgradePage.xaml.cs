/*
 * Shows the firmware upgrade screen for a ManageFirmwareUpgradeViewModel, keeping the screen
 * awake, locked to portrait and with main-page gestures off while visible. The back button is
 * ignored, so the page leaves only when the view model raises CloseRequested.
 */
using System;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.ViewModels;
using Plugin.DeviceOrientation.Abstractions;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Syrivan.Smart.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ManageFirmwareUpgradePage : ContentPage
    {
        public ManageFirmwareUpgradeViewModel ViewModel => BindingContext as ManageFirmwareUpgradeViewModel;

        public ManageFirmwareUpgradePage()
        {
        }

        public ManageFirmwareUpgradePage(ManageFirmwareUpgradeViewModel vm)
        {
            InitializeComponent();
            BindingContext = vm;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            DeviceDisplay.KeepScreenOn = true;
            App.GetMainPage().IsGestureEnabled = false;
            DeviceOrientationHelper.LockOrientation(DeviceOrientations.Portrait);
        }

        protected override void OnDisappearing()
        {
            // Reverses each setting made in OnAppearing.
            DeviceOrientationHelper.UnlockOrientation();
            App.GetMainPage().IsGestureEnabled = true;
            DeviceDisplay.KeepScreenOn = false;
            base.OnDisappearing();
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true marks the press as handled, so no back navigation happens.
            return true;
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            // Runs on every binding context change; the context must be a
            // ManageFirmwareUpgradeViewModel, since ViewModel is otherwise null here.
            ViewModel.CloseRequested += OnCloseRequested;
        }

        void OnCloseRequested(object sender, EventArgs e)
        {
            // Popping the page also triggers OnDisappearing, which restores the screen, gesture
            // and orientation settings.
            Navigation.PopAsync();
        }
    }
}
