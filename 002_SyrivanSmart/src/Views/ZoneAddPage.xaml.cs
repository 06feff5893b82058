/*
 * Form page for adding a zone: swipe gestures on the main page are turned off while it is visible
 * and turned back on when it leaves, and tapping the icon opens a picker popup whose result is
 * written to the view model, with a single-tap guard so only one picker opens at a time.
 */
using Syrivan.Smart.ViewModels;

using Rg.Plugins.Popup.Extensions;
using System;


using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace Syrivan.Smart.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ZoneAddPage : ContentPage
    {

        public ZoneAddViewModel ViewModel => BindingContext as ZoneAddViewModel;

        Common.SingleTapEnforcer iconSingleTap = new Common.SingleTapEnforcer();

        public ZoneAddPage()
        {
            InitializeComponent();
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();
            // メインページのスワイプ動作を無効化する
            App.GetMainPage().IsGestureEnabled = false;
        }

        protected override void OnDisappearing()
        {
            // スワイプ動作が無効になっている場合戻す
            App.GetMainPage().IsGestureEnabled = true;
            base.OnDisappearing();
        }

        void OnCloseRequested(object sender, EventArgs e)
        {
            Navigation.PopAsync();
        }

        private async void OnIconTapped(object sender, System.EventArgs e)
        {
            // A false result means an earlier tap's picker is still open, so this tap is ignored.
            if (iconSingleTap.TryEnter() == false)
            {
                return;
            }

            var page = new IconPickerPopupPage { IconType = Helpers.IconType.Place };
            await Navigation.PushPopupAsync(page);
            try
            {
                // If the awaited task faults, the exception is swallowed and Icon keeps its
                // previous value.
                ViewModel.Icon = await page.Task;
            }
            catch
            {
            }

            // Releasing the guard only after the picker finishes lets the next tap open a new one.
            iconSingleTap.Leave();
        }


    }
}
