/*
 * Popup page that shows a device list and forwards taps, swipes, back presses and cancel clicks to
 * its view model's commands. The view model comes in through the constructor as the binding
 * context. The view model can close the page by raising CloseRequested. Screen orientation is
 * locked while the popup is visible and unlocked when it disappears.
 */
using System;
using Syrivan.Smart.ViewModels;
using Syrivan.Smart.Helpers;
using Plugin.DeviceOrientation.Abstractions;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms.Xaml;

namespace Syrivan.Smart.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DeviceSelectPopupPage : PopupPage
    {
        /// <summary>
        /// Null when the binding context is not a DeviceSelectPopupViewModel, and the members below
        /// use it without a null check.
        /// </summary>
        public DeviceSelectPopupViewModel ViewModel => BindingContext as DeviceSelectPopupViewModel;
        public DeviceSelectPopupPage()
        {
        }

        public DeviceSelectPopupPage(DeviceSelectPopupViewModel vm)
        {
            InitializeComponent();
            BindingContext = vm;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            ViewModel.OnAppearing();

            //현재 주고있는 세팅에 따라서 자동으로 스크린 방향을 정한다.
            DeviceOrientationHelper.LockOrientation();
        }

        protected override void OnDisappearing()
        {
            DeviceOrientationHelper.UnlockOrientation();
            base.OnDisappearing();
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            // Hooks the view model's close request so the view model can remove this popup from
            // the popup stack.
            ViewModel.CloseRequested += OnCloseRequested;
        }

        protected override bool OnBackButtonPressed()
        {
            ViewModel.CancelCommand.Execute(null);
            // Returning false leaves the back press unhandled by this page after the cancel
            // command has run.
            return false;
        }

        async void OnCloseRequested(object sender, EventArgs e)
        {
            await PopupNavigation.Instance.RemovePageAsync(this, true);
        }

        void DeviceListView_ItemTapped(object sender, Syncfusion.ListView.XForms.ItemTappedEventArgs e)
        {
            // Only Record items are forwarded, so taps on other item types reach no command.
            if (e.ItemType == Syncfusion.ListView.XForms.ItemType.Record)
            {
                ViewModel.TapCommand.Execute(e.ItemData);
            }
        }

        void DeviceListView_SwipeEnded(object sender, Syncfusion.ListView.XForms.SwipeEndedEventArgs e)
        {
            // A zero offset sets the swiped row back to its resting position once the swipe ends.
            e.SwipeOffset = 0;
            // The "as" cast yields null when the item is not a DeviceSelectPopupItemViewModel, and
            // that null is passed to the command.
            var data = e.ItemData as DeviceSelectPopupItemViewModel;
            ViewModel.IdentifyCommand.Execute(data);
        }

        /// <summary>
        /// Cancel 버튼 선택 시 모달 창 종료
        /// </summary>
        async void ButtonCancel_Clicked(object sender, EventArgs e)
        {
            ViewModel.CancelCommand.Execute(null);
            await PopupNavigation.Instance.RemovePageAsync(this, true);
        }
    }
}
