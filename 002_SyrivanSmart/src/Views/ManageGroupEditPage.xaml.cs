/*
 * Code-behind for a page that edits a group: it turns off the main page's gesture while shown,
 * pops itself on close, and lets a tap open an icon picker popup whose result becomes the view
 * model's Icon.
 */
using Syrivan.Smart.Helpers;
using Syrivan.Smart.ViewModels;
using Rg.Plugins.Popup.Extensions;
using System;
using System.Runtime.CompilerServices;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Syrivan.Smart.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ManageGroupEditPage : ContentPage
    {

        /// <summary>
        /// Null when the BindingContext is not a ManageGroupEditViewModel.
        /// </summary>
        public ManageGroupEditViewModel ViewModel => BindingContext as ManageGroupEditViewModel;
        private Common.SingleTapEnforcer iconSingleTap = new Common.SingleTapEnforcer();

        public ManageGroupEditPage()
        {
            InitializeComponent();
        }


        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Turned back on in OnDisappearing, so it stays off only while this page is showing.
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
            // A false result means a picker from an earlier tap is still pending, so no second
            // popup opens.
            if (!iconSingleTap.TryEnter())
            {
                return;
            }

            IconPickerPopupPage iconPicker = new IconPickerPopupPage() { IconType = IconType.Place };
            await Navigation.PushPopupAsync(iconPicker);
            try
            {
                // If the picker's task throws, the catch leaves Icon at its previous value.
                ViewModel.Icon = await iconPicker.Task;
            }
            catch
            {
            }

            // Releasing the guard here lets the next tap open a picker again.
            iconSingleTap.Leave();
        }
    }
}
