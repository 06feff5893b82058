/*
 * A popup page that takes its view model in the constructor, tells it when the page appears, and
 * holds a device orientation lock while shown. The page removes itself from the popup stack when
 * the view model raises CloseRequested or when the cancel button is clicked. The back button and
 * the cancel button both run CancelCommand, while the set button only runs SetCommand and leaves
 * closing to the view model's event.
 */
using Syrivan.Smart.Helpers;
using Syrivan.Smart.ViewModels;
using Plugin.DeviceOrientation.Abstractions;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms.Xaml;
using System;

namespace Syrivan.Smart.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ManageScheduleLevelPopupPage : PopupPage
    {
        public ManageScheduleLevelPopupViewModel ViewModel
        {
            // Yields null when BindingContext holds another type, so the overrides and handlers
            // below rely on the constructor's view model.
            get => BindingContext as ManageScheduleLevelPopupViewModel;
        }
        public ManageScheduleLevelPopupPage(ManageScheduleLevelPopupViewModel vm)
        {
            InitializeComponent();

            // Assigning the context here triggers OnBindingContextChanged, which subscribes to
            // CloseRequested.
            BindingContext = vm;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            ViewModel.OnAppearing();

            DeviceOrientationHelper.LockOrientation(default(DeviceOrientations?));
        }

        protected override void OnDisappearing()
        {
            DeviceOrientationHelper.UnlockOrientation();
            base.OnDisappearing();
        }

        protected override void OnBindingContextChanged()
        {
            DeviceOrientationHelper.UnlockOrientation();
            base.OnBindingContextChanged();

            // Each binding context change adds another subscription on the current view model.
            ViewModel.CloseRequested += OnCloseRequested;
        }

        protected override bool OnBackButtonPressed()
        {
            ViewModel.CancelCommand.Execute(null);
            return base.OnBackButtonPressed();
        } 
        private async void OnCloseRequested(object sender, EventArgs e)
        {
            await PopupNavigation.Instance.RemovePageAsync(this);
        }
        private async void ButtonCancel_Clicked(object sender, EventArgs e)
        {
            ViewModel.CancelCommand.Execute(null);

            // Cancel closes the popup directly after the command instead of waiting for
            // CloseRequested.
            await PopupNavigation.Instance.RemovePageAsync(this);
        }
        private void ButtonSet_Clicked(object sender, EventArgs e)
        {
            ViewModel.SetCommand.Execute(null);
        }
    }
}
