/*
 * Shows a popup where the user picks a firmware type. Taps and cancellation are passed to its view
 * model, and the popup removes itself when the view model raises CloseRequested or when Cancel is
 * clicked. Every handler reads the view model from BindingContext, which the constructor taking
 * the view model sets.
 */
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Syncfusion.ListView.XForms;
using System;
using Syrivan.Smart.ViewModels;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ItemTappedEventArgs = Syncfusion.ListView.XForms.ItemTappedEventArgs;

namespace Syrivan.Smart.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DeviceFirmwareTypeSelectPage : PopupPage
    {
        public DeviceFirmwareTypeSelectViewModel ViewModel { get { return BindingContext as DeviceFirmwareTypeSelectViewModel; } }
        public DeviceFirmwareTypeSelectPage()
        {
        }
        public DeviceFirmwareTypeSelectPage(DeviceFirmwareTypeSelectViewModel vm)
        {
            InitializeComponent();
            BindingContext = vm;
        }
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            await ViewModel.OnAppearing();
        }
        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            // Subscribes again each time the binding context changes. The handler removes this
            // popup.
            ViewModel.CloseRequested += OnCloseRequested;
        }
        protected override bool OnBackButtonPressed()
        {
            ViewModel.CancelCommand.Execute(null);
            // Runs the cancel command, then returns false so the back press is not marked as
            // handled.
            return false;
        }

        async void OnCloseRequested(object sender, System.EventArgs e)
        {
            await PopupNavigation.Instance.RemovePageAsync(this, true);
        }

        private void FirmwareListView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            // Only record rows reach the tap command; other row kinds, such as headers, are
            // ignored.
            if (e.ItemType == ItemType.Record)
            {
                ViewModel.TapCommand.Execute(e.ItemData);
            }
        }

        private async void ButtonCancel_Clicked(object sender, EventArgs e)
        {
            ViewModel.CancelCommand.Execute(null);

            // Removes the popup with animation after the cancel command has run.
            await PopupNavigation.Instance.RemovePageAsync(this, true);
        }
    }
}
