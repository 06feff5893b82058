/*
 * Shows an alert popup backed by an AlertPopupViewModel. While the popup is visible, device
 * orientation is locked. Back and button presses go to the view model's cancel and accept
 * commands, and the page removes itself from the popup stack when the view model raises
 * CloseRequested.
 */
using Syrivan.Smart.Helpers;
using Syrivan.Smart.ViewModels;
using Plugin.DeviceOrientation.Abstractions;
using Rg.Plugins.Popup.Services;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Syrivan.Smart.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AlertPopupPage : Rg.Plugins.Popup.Pages.PopupPage
    {
        public AlertPopupViewModel ViewModel => this.BindingContext as AlertPopupViewModel;

        /// <summary>
        /// Does not load the XAML or set a binding context, so ViewModel stays null until one is
        /// assigned.
        /// </summary>
        public AlertPopupPage()
        {
        }

        public AlertPopupPage(AlertPopupViewModel vm)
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
            DeviceOrientationHelper.UnlockOrientation();

            base.OnDisappearing();
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            // Each binding context change adds this handler to the newly bound view model.
            ViewModel.CloseRequested += OnCloseRequested;
        }

        protected override bool OnBackButtonPressed()
        {
            ViewModel.CancelCommand.Execute(null);

            // Returning false means this override does not mark the back press as handled after
            // cancel runs.
            return false;
        }

        private async void OnCloseRequested(object sender, EventArgs e)
        {
            await Rg.Plugins.Popup.Services.PopupNavigation.Instance.RemovePageAsync(this);
        }

        void ButtonCancel_Clicked(System.Object sender, System.EventArgs e)
        {
            ViewModel.CancelCommand.Execute(null);
        }

        void ButtonAccept_Clicked(System.Object sender, System.EventArgs e)
        {
            ViewModel.AcceptCommand.Execute(null);
        }
    }
}
