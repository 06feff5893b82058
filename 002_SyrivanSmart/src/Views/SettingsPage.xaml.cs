/*
 * Runs the settings screen, turning off the main master-detail swipe gesture while the page is
 * visible and turning it back on when the page leaves. It also lets the user pick an app language
 * from a picker popup. Choosing a different language saves it on the view model and shows an alert
 * saying a restart is needed.
 */
using System;

using Syrivan.Smart.Services;
using Syrivan.Smart.Localization;
using Syrivan.Smart.Common;
using Syrivan.Smart.ViewModels;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Syrivan.Smart.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsPage : ContentPage
    {
        public SettingsViewModel ViewModel
        {
            // Null unless the binding context is a SettingsViewModel, and the handlers below need
            // one.
            get { return BindingContext as SettingsViewModel; }
        }

        public SettingsPage()
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            MasterDetailPage masterDetailPage = App.GetMainPage();
            masterDetailPage.IsGestureEnabled = false;
        }

        protected override void OnDisappearing()
        {
            // The view model is told first, then the swipe gesture is turned back on.
            ViewModel.OnDisappearing();

            MasterDetailPage masterDetailPage = App.GetMainPage();
            masterDetailPage.IsGestureEnabled = true;

            base.OnDisappearing();
        }

        SingleTapEnforcer selectLanguageSingleTap = new SingleTapEnforcer();

        void SettingItemLanguage_Tapped(System.Object sender, System.EventArgs e)
        {
            // TryEnter returns false while another tap is being handled, so that tap is ignored.
            if(!selectLanguageSingleTap.TryEnter())
            {
                return;
            }
            languagePicker.IsOpen = true;
            selectLanguageSingleTap.Leave();
        }

        private void LanguagePickerCancelButton_Clicked(object sender, EventArgs e)
        {
            languagePicker.IsOpen = false;
        }

        private async void LanguagePickerSelectButton_Clicked(object sender, EventArgs e)
        {
            languagePicker.IsOpen = false;

            // This is null if nothing is selected.
            string newLanguage = languagePicker.SelectedItem as string;

            // Choosing the current language again closes the picker with no alert.
            if(ViewModel.Language != newLanguage)
            {
                // Language has been changed
                ViewModel.Language = newLanguage;

                await AlertService.DisplayOkAsync(
                    Translator.GetString("AlertTitleInformation"),
                    Translator.GetString("AlertMessageRestartAppToApplyLanguageSetting"));
            }
        }
    }
}
