/*
 * Shows a popup for choosing several devices and passes user actions to its view model: appearing
 * locks orientation until disappearing unlocks it, cancel and back run CancelCommand, select sends
 * the chosen items to SelectCommand, and CloseRequested removes the popup.
 */
using Syrivan.Smart.Helpers;
using Syrivan.Smart.ViewModels;
using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;

namespace Syrivan.Smart.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DeviceMultiSelectPopupPage : PopupPage
    {
        public DeviceMultiSelectPopupPage()
        {
        }

        public DeviceMultiSelectPopupPage(DeviceMultiSelectPopupViewModel vm)
        {
            InitializeComponent();

            BindingContext = vm;
        }

        public DeviceMultiSelectPopupViewModel ViewModel => BindingContext as DeviceMultiSelectPopupViewModel;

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
            // Subscribes on every binding context change, so the popup closes when the current
            // view model raises CloseRequested.
            ViewModel.CloseRequested += OnCloseRequested;
        }

        protected override bool OnBackButtonPressed()
        {
            ViewModel.CancelCommand.Execute(null);
            // Returning false leaves the press unhandled, so default back handling still runs
            // after CancelCommand.
            return false;
        }

        private async void OnCloseRequested(object sender, EventArgs e)
        {
            await PopupNavigation.Instance.RemovePageAsync(this, true);
        }

        private async void ButtonCancel_Clicked(object sender, EventArgs e)
        {
            ViewModel.CancelCommand.Execute(null);
            await PopupNavigation.Instance.RemovePageAsync(this, true);
        }

        private void ButtonSelect_Clicked(object sender, EventArgs e)
        {
            // The as cast yields null, not an exception, for any selected entry of another type.
            var selectedItems = DeviceListView.SelectedItems.Select(x => x as DeviceMultiSelectPopupItemViewModel);
            // An empty selection runs no command, and this handler never removes the popup itself.
            if (selectedItems.Count() > 0)
            {
                ViewModel.SelectCommand.Execute(selectedItems);
            }
        }
    }
}
