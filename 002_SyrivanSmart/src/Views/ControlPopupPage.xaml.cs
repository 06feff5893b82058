using Syrivan.Smart.Helpers;
using Syrivan.Smart.ViewModels;
using Plugin.DeviceOrientation.Abstractions;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Syncfusion.XForms.Buttons;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Syrivan.Smart.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ControlPopupPage : PopupPage
    {
        //Define View Model
        public ControlPopupViewModel ViewModel => BindingContext as ControlPopupViewModel;

        //Default constructor
        public ControlPopupPage()
        {
        }

        //Constructor with ViewModel
        public ControlPopupPage(ControlPopupViewModel vm)
        {
            InitializeComponent();
            // Assigning BindingContext raises OnBindingContextChanged, which subscribes to
            // CloseRequested.
            BindingContext = vm;
        }

        //Actions on appearing
        protected override void OnAppearing()
        {
            // The orientation lock lasts only while the popup is shown and is released in
            // OnDisappearing.
            base.OnAppearing();
            //Lock orientation
            DeviceOrientationHelper.LockOrientation();
        }

        //Actions on disappearing
        protected override void OnDisappearing()
        {
            //Unlock orientation
            DeviceOrientationHelper.UnlockOrientation();
            base.OnDisappearing();
        }

        //Actions on binding context changed
        protected override void OnBindingContextChanged()
        {
            // Runs on every BindingContext assignment. The context must be a
            // ControlPopupViewModel, or ViewModel is null and this throws.
            base.OnBindingContextChanged();

            //Handle close requested event
            ViewModel.CloseRequested += OnCloseRequested;
        }

        //Actions on back button pressed
        protected override bool OnBackButtonPressed()
        {
            //Actions on cancel button clicked
            ViewModel.CancelCommand.Execute(null);
            // Returning false leaves the back press to its default handling instead of consuming
            // it.
            return false;
        }

        //Actions on close popup
        private async void OnCloseRequested(object sender, System.EventArgs e)
        {
            // Set does not close the popup itself. Closing after Set depends on the view model
            // raising CloseRequested.
            await PopupNavigation.Instance.RemovePageAsync(this);
        }

        //Actions on cancel button clicked
        private async void ButtonCancel_Clicked(object sender, EventArgs e)
        {
            //Execute cancel
            ViewModel.CancelCommand.Execute(null);

            //Close popup
            await PopupNavigation.Instance.RemovePageAsync(this);
        }

        //Actions on set button clicked
        private void ButtonSet_Clicked(object sender, EventArgs e)
        {
            //Execute set
            ViewModel.SetCommand.Execute(null);
        }
    }
}
