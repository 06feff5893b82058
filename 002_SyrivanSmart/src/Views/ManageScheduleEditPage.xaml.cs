/*
 * Shows a schedule edit page that turns off the main page's gesture while visible, closes by
 * popping itself, and writes a place icon chosen in a popup to the bound view model.
 */
using Syrivan.Smart.Common;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.ViewModels;
using Rg.Plugins.Popup.Extensions;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Syrivan.Smart.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ManageScheduleEditPage : ContentPage
    {
        public ManageScheduleEditViewModel ViewModel => BindingContext as ManageScheduleEditViewModel;

        SingleTapEnforcer iconSingleTap = new SingleTapEnforcer();

        public ManageScheduleEditPage()
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Turned back on in OnDisappearing, so the gesture stays off only while this page is
            // shown.
            App.GetMainPage().IsGestureEnabled = false;
        }

        protected override void OnDisappearing()
        {
            App.GetMainPage().IsGestureEnabled = true;
            base.OnDisappearing();
        }

        void OnCloseRequested(object sender, EventArgs e)
        {
            Navigation.PopAsync();
        }

        async void OnIconTapped(object sender, EventArgs e)
        {
            // Ignores further taps while a picker is open; Leave at the end reopens the gate.
            if (!iconSingleTap.TryEnter())
                return;

            var iconPicker = new IconPickerPopupPage
            {
                IconType = IconType.Place
            };
            await Navigation.PushPopupAsync(iconPicker);

            try
            {
                // Any exception from the picker's task is swallowed, leaving Icon unchanged, so
                // Leave below still runs.
                ViewModel.Icon = await iconPicker.Task;
            }
            catch
            {
            }

            iconSingleTap.Leave();
        }
    }
}
