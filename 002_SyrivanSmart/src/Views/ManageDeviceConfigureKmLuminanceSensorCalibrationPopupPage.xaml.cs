/*
 * Code-behind for a popup page that passes its appearing and disappearing events to the view model
 * given to its constructor. It locks device orientation while shown and unlocks it on leaving. It
 * removes itself from the popup stack when the view model raises CloseRequested. The back button
 * runs the view model's cancel command instead of the default navigation.
 */
using Plugin.DeviceOrientation.Abstractions;
using Rg.Plugins.Popup.Services;
using System;
using System.Xml.Serialization;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Syrivan.Smart.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ManageDeviceConfigureKmLuminanceSensorCalibrationPopupPage
    {
        /// <summary>
        /// The as-cast yields null when BindingContext is not this view model type.
        /// </summary>
        public Syrivan.Smart.ViewModels.ManageDeviceConfigureKmLuminanceSensorCalibrationPopupViewModel ViewModel => BindingContext as Syrivan.Smart.ViewModels.ManageDeviceConfigureKmLuminanceSensorCalibrationPopupViewModel;

        /// <summary>
        /// Sets no BindingContext, so ViewModel stays null until one is assigned.
        /// </summary>
        public ManageDeviceConfigureKmLuminanceSensorCalibrationPopupPage()
        {
        }

        public ManageDeviceConfigureKmLuminanceSensorCalibrationPopupPage( Syrivan.Smart.ViewModels.ManageDeviceConfigureKmLuminanceSensorCalibrationPopupViewModel viewModel )
        {
            InitializeComponent();

            // Assigning the context runs OnBindingContextChanged, which subscribes to
            // CloseRequested.
            BindingContext = viewModel;
        }

        protected async override void OnAppearing()
        {
            base.OnAppearing();

            await ViewModel.OnAppearing();
            
            // Orientation is locked only after the view model's OnAppearing task completes.
            Helpers.DeviceOrientationHelper.LockOrientation();
        }

        protected override async void OnDisappearing()
        {
            Helpers.DeviceOrientationHelper.UnlockOrientation();

            await ViewModel.OnDisappearing();

            base.OnDisappearing();
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            // Each context change adds this handler to the current view model's event.
            ViewModel.CloseRequested += OnCloseRequested;
        }

        protected override bool OnBackButtonPressed()
        {
            ViewModel.CancelCommand.Execute( null );

            // Returning true stops the platform's own back handling, leaving closing to the cancel
            // command.
            return true;
        }
        
        async void OnCloseRequested( object sender, EventArgs e )
        {
            // Closes this popup by removing it from the popup navigation stack.
            await PopupNavigation.Instance.RemovePageAsync( this );
        }
    }
}
