/*
 * Shows a pull-to-refresh list of devices in a popup and passes taps, long presses, refreshes and
 * close requests to commands on the bound view model. Closing takes two steps: the page runs
 * CloseCommand, and it leaves the popup stack only when the view model raises CloseRequested.
 * Screen orientation stays locked while the page is visible.
 */
using System;
using Syrivan.Smart.ViewModels;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Syncfusion.ListView.XForms;
using Syncfusion.SfPullToRefresh.XForms;
using Xamarin.Forms.Xaml;

namespace Syrivan.Smart.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DeviceLocatorPopupPage : PopupPage
    {
        /// <summary>
        /// Null when BindingContext holds any other type.
        /// </summary>
        public DeviceLocatorPopupViewModel ViewModel => BindingContext as DeviceLocatorPopupViewModel;

        public DeviceLocatorPopupPage()
        {
        }

        public DeviceLocatorPopupPage(DeviceLocatorPopupViewModel vm)
        {
            InitializeComponent();
            // Assigning the view model fires OnBindingContextChanged, which subscribes to
            // CloseRequested.
            BindingContext = vm;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            ViewModel.OnAppearing();
            Helpers.DeviceOrientationHelper.LockOrientation();
        }

        protected override void OnDisappearing()
        {
            Helpers.DeviceOrientationHelper.UnlockOrientation();
            base.OnDisappearing();
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            ViewModel.CloseRequested += OnCloseRequested;
        }

        protected override bool OnBackButtonPressed()
        {
            // The back button goes through CloseCommand, the same as the close button.
            ViewModel.CloseCommand.Execute(null);
            return false;
        }
       
        private async void OnCloseRequested(object sender, EventArgs e)
        {
            // Runs only when the view model asks to close.
            await PopupNavigation.Instance.RemovePageAsync(this);
        }

        void ButtonClose_Clicked(object sender, EventArgs e)
        {
            ViewModel.CloseCommand.Execute(null);
        }

        void PullToRefresh_Refreshing(object sender, EventArgs e)
        {
            // The spinner is cleared at once, so it does not wait for RefreshCommand to finish.
            PullToRefresh.IsRefreshing = false;
            ViewModel.RefreshCommand.Execute(null);
        }

        void DeviceListView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            // Only record rows are acted on, so taps on other row kinds are ignored.
            if (e.ItemType != ItemType.Record)
                return;

            var item = e.ItemData as DeviceLocatorPopupItemViewModel;

            ViewModel.IdentifyCommand.Execute(item);
        }

        void DeviceListView_ItemHolding(object sender, ItemHoldingEventArgs e)
        {
            if (e.ItemType != ItemType.Record)
                return;

            // A long press selects a device only when the view model allows selection; otherwise
            // it does nothing.
            if (ViewModel.IsSelectable)
            {
                var item = e.ItemData as DeviceLocatorPopupItemViewModel;

                ViewModel.SelectCommand.Execute(item);
            }
        }
    }
}
