/*
 * Code-behind for a scene edit page that turns off the main page's gesture while shown, closes by
 * popping navigation, and lets one tap at a time open an icon picker whose awaited result becomes
 * the view model's Icon.
 */
using System;
using Syrivan.Smart.Common;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.ViewModels;
using Rg.Plugins.Popup.Extensions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Syrivan.Smart.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ManageSceneEditPage : ContentPage
    {
        /// <summary>
        /// Null when BindingContext is not a ManageSceneEditViewModel.
        /// </summary>
        public ManageSceneEditViewModel ViewModel => BindingContext as ManageSceneEditViewModel;
        private SingleTapEnforcer iconSingleTap = new SingleTapEnforcer();

        public ManageSceneEditPage()
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            var mainPage = App.GetMainPage();
            // Turned back on in OnDisappearing.
            mainPage.IsGestureEnabled = false;
        }

        protected override void OnDisappearing()
        {
            var mainPage = App.GetMainPage();
            mainPage.IsGestureEnabled = true;

            base.OnDisappearing();
        }

        private void OnCloseRequested(object sender, EventArgs e)
        {
            Navigation.PopAsync();
        }

        private async void OnIconTapped(object sender, EventArgs e)
        {
            // Returns while a picker from an earlier tap is still open.
            if (!iconSingleTap.TryEnter())
            {
                return;
            }

            var iconPicker = new IconPickerPopupPage {
                IconType = IconType.Place
            };
            await Navigation.PushPopupAsync(iconPicker, true);
            try
            {
                // Any exception from the picker's task is swallowed, leaving Icon unchanged, so
                // Leave below still runs.
                ViewModel.Icon = await iconPicker.Task;
            }
            catch
            {
            }

            // Releases the guard so the next tap can open a picker.
            iconSingleTap.Leave();
        }
    }
}
