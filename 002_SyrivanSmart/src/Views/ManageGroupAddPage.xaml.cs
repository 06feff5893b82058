/*
 * Page for adding a group: it turns off the main page's gestures while shown, and an icon tap
 * opens a place-icon picker popup whose awaited result is stored on the bound view model. A tap
 * guard stops a second picker opening until the first result is handled.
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
    public partial class ManageGroupAddPage : ContentPage
    {
        public ManageGroupAddViewModel ViewModel => BindingContext as ManageGroupAddViewModel;

        private SingleTapEnforcer iconSingleTap = new SingleTapEnforcer();

        public ManageGroupAddPage()
        {
            InitializeComponent();
        }
        
        protected override void OnAppearing()
        {
            base.OnAppearing();
            // OnDisappearing turns this back on, so both overrides must change together.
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
            // A tap arriving while a picker is still open is dropped.
            if (!iconSingleTap.TryEnter())
            {
                return;
            }

            var iconPicker = new IconPickerPopupPage();
            iconPicker.IconType = IconType.Place;
            await Navigation.PushPopupAsync(iconPicker);

            try
            {
                // If awaiting the picker's task throws, Icon keeps its previous value.
                ViewModel.Icon = await iconPicker.Task;
            }
            catch
            {
            }

            // Reached after success or a caught failure, so later taps work again.
            iconSingleTap.Leave();
        }
    }
}
