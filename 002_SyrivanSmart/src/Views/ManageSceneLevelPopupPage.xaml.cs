/*
 * A popup page that shows a scene-level view model, locks device orientation while visible, and
 * removes itself from the popup stack when the view model raises CloseRequested or the user
 * cancels.
 */
using Syrivan.Smart.Helpers;
using Syrivan.Smart.ViewModels;
using Plugin.DeviceOrientation.Abstractions;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Syrivan.Smart.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ManageSceneLevelPopupPage : PopupPage
    {
        /// <summary>
        /// Returns null if the BindingContext is not a ManageSceneLevelPopupViewModel.
        /// </summary>
        public ManageSceneLevelPopupViewModel ViewModel
        {
            get { return BindingContext as ManageSceneLevelPopupViewModel; }
        }

        public ManageSceneLevelPopupPage()
        {
        }

        public ManageSceneLevelPopupPage(ManageSceneLevelPopupViewModel vm)
        {
            InitializeComponent();

            BindingContext = vm;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            ViewModel.OnAppearing();

            DeviceOrientationHelper.LockOrientation();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            DeviceOrientationHelper.UnlockOrientation();
        }

        protected override void OnBindingContextChanged()
        {
            DeviceOrientationHelper.UnlockOrientation();

            base.OnBindingContextChanged();
            // A handler is added on each binding context change, and none is removed here.
            ViewModel.CloseRequested += OnCloseRequested;
        }

        protected override bool OnBackButtonPressed()
        {
            ViewModel.CancelCommand.Execute(null);

            // Returning false leaves the back press unhandled, so default back handling still runs
            // after the cancel command.
            return false;
        }

        private async void OnCloseRequested(object sender, EventArgs e)
        {
            await PopupNavigation.Instance.RemovePageAsync(this, true);
        }

        private async void ButtonCancel_Clicked(object sender, EventArgs e)
        {
            ViewModel.CancelCommand.Execute(null);
            // Cancel closes the page itself rather than waiting for CloseRequested.
            await PopupNavigation.Instance.RemovePageAsync(this, true);
        }

        private void ButtonSet_Clicked(object sender, EventArgs e)
        {
            // Only the command runs here, so the page closes only if the view model raises
            // CloseRequested.
            ViewModel.SetCommand.Execute(null);
        }
    }
}
