/*
 * Shows a busy popup bound to a BusyPopupViewModel, keeping the screen on and the orientation
 * locked while it is visible. The page subscribes to the view model's CloseRequested event when
 * the binding context is set, and removes itself from popup navigation when that event fires.
 */
using Syrivan.Smart.Helpers;
using Syrivan.Smart.ViewModels;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using System;
using Xamarin.Essentials;
using Xamarin.Forms.Xaml;

namespace Syrivan.Smart.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BusyPopupPage : PopupPage
    {
        public BusyPopupViewModel ViewModel
        {
            get { return BindingContext as BusyPopupViewModel; }
        }

        
        public BusyPopupPage()
        {
        }

        public BusyPopupPage(BusyPopupViewModel vm)
        {
            InitializeComponent();           

            BindingContext = vm;
        }


        #region mobil cihaz rotasyon ayarları

        protected override void OnAppearing()
        {
            base.OnAppearing();

            DeviceDisplay.KeepScreenOn = true;

            DeviceOrientationHelper.LockOrientation();
        }

        /// <summary>
        /// Undoes the OnAppearing steps in reverse order before the base call.
        /// </summary>
        protected override void OnDisappearing()
        {
            DeviceOrientationHelper.UnlockOrientation();

            DeviceDisplay.KeepScreenOn = false;

            base.OnDisappearing();
        }

        #endregion

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            // Runs on each binding-context change; the view-model constructor sets the context
            // once, which subscribes this page.
            ViewModel.CloseRequested += OnCloseRequested;

        }


        protected override bool OnBackButtonPressed()
        {

            // Returning true marks the back press as handled, so the user cannot dismiss the busy
            // popup; only CloseRequested closes it.
            return true;
        }

        private async void OnCloseRequested(object sender, EventArgs e)
        {

            // Removes this page with animation.
            await PopupNavigation.Instance.RemovePageAsync(this, true);

        }


    }
}
