/*
 * Lets the user pick orphaned devices and start their recovery. While the page shows, the main
 * page's gesture is turned off and the view model's OnAppearing runs; leaving the page turns the
 * gesture back on. Close pops the page, and the recover button hands the list's selected items to
 * the view model's command.
 */
using System;
using System.Linq;
using Syrivan.Smart.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Syrivan.Smart.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ManageTroubleshootOrphanedDeviceRecoveryPage : ContentPage
    {
        /// <summary>
        /// Null when BindingContext is unset or of another type, so the binding must be set before
        /// the page appears.
        /// </summary>
        public ManageTroubleshootOrphanedDeviceRecoveryViewModel ViewModel => BindingContext as ManageTroubleshootOrphanedDeviceRecoveryViewModel;

        public ManageTroubleshootOrphanedDeviceRecoveryPage()
        {
            InitializeComponent();
        }

        #region Lifecycle
        protected override void OnAppearing()
        {
            base.OnAppearing();

            (App.GetMainPage()).IsGestureEnabled = false;

            ViewModel.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            (App.GetMainPage()).IsGestureEnabled = true;

            base.OnDisappearing();
        }
        #endregion

        private async void OnCloseRequested(object sender, EventArgs e)
        {
            await Navigation.PopAsync();
        }

        private void ButtonRecoverOrphanedDevices_Clicked(object sender, EventArgs e)
        {
            // The query is lazy, so it runs only when the command enumerates it; items of another
            // type become null.
            var deviceItems = DeviceListView.SelectedItems.Select(x => x as ManageTroubleshootOrphanedDeviceRecoveryItemViewModel);
            ViewModel.RecoverOrphanedDevicesCommand.Execute(deviceItems);
        }
    }
}
