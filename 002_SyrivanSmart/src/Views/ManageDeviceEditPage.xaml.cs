/*
 * Code-behind for a device edit page whose BindingContext is read as a ManageDeviceEditViewModel.
 * While the page shows, gestures on the main page are off; closing pops the page, and tapping the
 * icon opens a device icon picker popup whose result is written to the view model.
 */
using Syrivan.Smart.Common;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.ViewModels;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Extensions;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Syrivan.Smart.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ManageDeviceEditPage : ContentPage
    {
        public ManageDeviceEditViewModel ViewModel => BindingContext as ManageDeviceEditViewModel;

        private SingleTapEnforcer iconSingleTap = new SingleTapEnforcer();

        public ManageDeviceEditPage()
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Gestures stay off until OnDisappearing turns them back on.
            App.GetMainPage().IsGestureEnabled = false;
        }

        protected override void OnDisappearing()
        {
            App.GetMainPage().IsGestureEnabled = true;
            base.OnDisappearing();
        }

        private void OnCloseRequested(object sender, EventArgs e)
        {
            Navigation.PopAsync();
        }

        private async void OnIconTapped(object sender, EventArgs e)
        {
            // When TryEnter fails, the tap returns at once and no second picker opens.
            if (!iconSingleTap.TryEnter())
                return;

            IconPickerPopupPage iconPicker = new IconPickerPopupPage() 
            {
                IconType = IconType.Device
            };
            await Navigation.PushPopupAsync(iconPicker) ;

            try 
            {
                // If awaiting the picker's task throws, Icon keeps its earlier value.
                ViewModel.Icon = await iconPicker.Task;
            }
            catch 
            {
            }

            // Reached after success or a caught failure, so later taps can open the picker again.
            iconSingleTap.Leave();
        }
    }
}
