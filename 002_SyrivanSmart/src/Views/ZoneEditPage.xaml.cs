/*
 * Code-behind for a zone editing page: the main page's gesture is off while it shows, closing pops
 * it, and tapping the icon opens a place-icon picker whose awaited result goes to the bound view
 * model.
 */
using Syrivan.Smart.Helpers;
using Syrivan.Smart.ViewModels;
using Rg.Plugins.Popup.Extensions;
using System;
using Xamarin.Forms;
using Syrivan.Smart.Common;
using Xamarin.Forms.Xaml;

namespace Syrivan.Smart.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ZoneEditPage : ContentPage
    {
        public ZoneEditViewModel ViewModel => this.BindingContext as ZoneEditViewModel;

        private SingleTapEnforcer iconSingleTap = new SingleTapEnforcer();
        public ZoneEditPage()
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Turned back on in OnDisappearing, so these two overrides must stay paired.
            App.GetMainPage().IsGestureEnabled = false;
        }

        protected override void OnDisappearing()
        {
            App.GetMainPage().IsGestureEnabled = true;
            base.OnDisappearing();
        }

        private void OnCloseRequested(object sender, EventArgs e)
        {
            this.Navigation.PopAsync();
        }

        private async void OnIconTapped(object sender, EventArgs e)
        {
            // A tap arriving while a picker is still open fails here and is dropped, so only one
            // popup opens at a time.
            if (this.iconSingleTap.TryEnter() == false)
                return;

            IconPickerPopupPage iconPicker = new IconPickerPopupPage()
            {
                IconType = IconType.Place,
            };

            await this.Navigation.PushPopupAsync(iconPicker);
            try
            {
                // If the picker's task throws, the catch swallows it and Icon keeps its old value.
                this.ViewModel.Icon = await iconPicker.Task;
            }
            catch { }
            this.iconSingleTap.Leave();
        }
    }
}
