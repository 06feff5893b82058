/*
 * Hosts the motion sensor calibration popup. It binds to its view model, hands page appearing and
 * disappearing to it, and removes itself from the popup stack when the view model raises
 * CloseRequested.
 */
using System;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.ViewModels;

namespace Syrivan.Smart.Views
{    
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ManageDeviceConfigureKmMotionSensorCalibrationPopupPage : Rg.Plugins.Popup.Pages.PopupPage
    {
		public ManageDeviceConfigureKmMotionSensorCalibrationPopupViewModel ViewModel => BindingContext as ManageDeviceConfigureKmMotionSensorCalibrationPopupViewModel;

        public ManageDeviceConfigureKmMotionSensorCalibrationPopupPage()
        {
        }

        public ManageDeviceConfigureKmMotionSensorCalibrationPopupPage(ManageDeviceConfigureKmMotionSensorCalibrationPopupViewModel viewModel)
        {
            InitializeComponent();
            // Assigning BindingContext runs OnBindingContextChanged, which subscribes to
            // CloseRequested.
            BindingContext = viewModel;
        }

		protected override async void OnAppearing()
        {
            base.OnAppearing();
			await ViewModel.OnAppearing();
            // Orientation is locked only after the view model's OnAppearing has finished.
            DeviceOrientationHelper.LockOrientation();
        }

		protected override async void OnDisappearing()
        {
            // Orientation is unlocked before awaiting the view model's teardown, so the unlock
            // does not wait on it.
            DeviceOrientationHelper.UnlockOrientation();
            await ViewModel.OnDisappearing();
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
            // Returning true consumes the back press, so the default back handling does not
            // dismiss the popup and the cancel command handles it instead.
            return true;
        }

        async void OnCloseRequested(object sender, EventArgs e)
        {
            // Removes this popup instance from the popup navigation stack.
            await PopupNavigation.Instance.RemovePageAsync(this);
        }
	}
}
