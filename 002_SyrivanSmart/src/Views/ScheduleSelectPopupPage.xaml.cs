/*
 * Lets the user pick a schedule from a popup, passing the real work to its view model. Tapped
 * record rows go to TapCommand, while the back button and the cancel button go to CancelCommand.
 * The page removes itself from the popup stack when the view model raises CloseRequested or when
 * the cancel button is clicked. Screen orientation is locked while the popup is showing and
 * unlocked when it disappears.
 */
using System;
using Syrivan.Smart.ViewModels;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Syncfusion.ListView.XForms;
using Syncfusion.ListView.XForms.Control;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Syrivan.Smart.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ScheduleSelectPopupPage : PopupPage
    {
        /// <summary>
        /// Yields null when the binding context is unset or of another type.
        /// </summary>
        public ScheduleSelectPopupViewModel ViewModel => BindingContext as ScheduleSelectPopupViewModel;

        public ScheduleSelectPopupPage() { }

        public ScheduleSelectPopupPage(ScheduleSelectPopupViewModel vm)
        {
            InitializeComponent();
            // Setting the context fires OnBindingContextChanged, which subscribes to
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
            ViewModel.CancelCommand.Execute(null);
            // Returning false lets the default back-button handling continue after the cancel
            // command runs.
            return false;
        }

        async void OnCloseRequested(object sender, EventArgs e)
        {
            await PopupNavigation.Instance.RemovePageAsync(this);
        }

        private void ScheduleListView_ItemTapped(object sender, Syncfusion.ListView.XForms.ItemTappedEventArgs e)
        {
            // Only data rows are forwarded, so taps on other item types such as headers are
            // ignored.
            if (e.ItemType == ItemType.Record)
            {
                ViewModel.TapCommand.Execute(e.ItemData);
            }
        }

        private async void ButtonCancel_Clicked(object sender, EventArgs e)
        {
            ViewModel.CancelCommand.Execute(null);
            // Removes the popup right after the cancel command runs, without waiting for
            // CloseRequested.
            await PopupNavigation.Instance.RemovePageAsync(this);
        }
    }
}
