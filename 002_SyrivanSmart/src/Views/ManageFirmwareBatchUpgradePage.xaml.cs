/*
 * Page for the batch firmware upgrade that keeps the screen on, locks portrait orientation and
 * turns off the main page's gestures while shown, and undoes all three when it disappears. The
 * hardware back button is swallowed, so the page is closed through OnCloseRequested.
 */
namespace Syrivan.Smart.Views {
    using System;
    using System.Threading.Tasks;
    using Xamarin.Essentials;
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;
    
    
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ManageFirmwareBatchUpgradePage : ContentPage {
        
        /// <summary>
        /// Null when the binding context is not this view model type.
        /// </summary>
        public Syrivan.Smart.ViewModels.ManageFirmwareBatchUpgradeViewModel ViewModel => BindingContext as Syrivan.Smart.ViewModels.ManageFirmwareBatchUpgradeViewModel;

        public ManageFirmwareBatchUpgradePage() {
            InitializeComponent();
        }

        protected override void OnAppearing() {
            base.OnAppearing();

            DeviceDisplay.KeepScreenOn = true;
            App.GetMainPage().IsGestureEnabled = false;

            Helpers.DeviceOrientationHelper.LockOrientation(Plugin.DeviceOrientation.Abstractions.DeviceOrientations.Portrait);
        }

        protected override void OnDisappearing() {
            Helpers.DeviceOrientationHelper.UnlockOrientation();

            App.GetMainPage().IsGestureEnabled = true;
            DeviceDisplay.KeepScreenOn = false;
            
            base.OnDisappearing();
        }

        /// <summary>
        /// Returning true consumes the press, so the page is not popped.
        /// </summary>
        protected override bool OnBackButtonPressed() {
            // Disable
            return true;
        }

        private void OnCloseRequested(Object sender, EventArgs e) {
            Navigation.PopAsync();
        }

        private async void OnMessageUpdated(Object sender, EventArgs e) {
            // Short wait before scrolling, so the label can lay out its new text first.
            await Task.Delay(100);
            await MessageScrollView.ScrollToAsync(MessageLabel, ScrollToPosition.End, false);
        }
    }
}
