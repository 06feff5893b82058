/*
 * Shows a popup for choosing a group and forwards list taps, swipes and cancel actions to the
 * commands of the bound GroupSelectPopupViewModel. The constructor sets that view model as
 * BindingContext, which subscribes the page to its CloseRequested event, and raising that event
 * removes the popup. Device orientation is locked while the popup is showing and unlocked when it
 * disappears.
 */
using System;
using Syrivan.Smart.ViewModels;
using Rg.Plugins.Popup.Services;
using Syncfusion.ListView.XForms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Rg.Plugins.Popup.Pages;
using Syrivan.Smart.Helpers;
using Plugin.DeviceOrientation.Abstractions;

namespace Syrivan.Smart.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GroupSelectPopupPage : PopupPage
    {
        /// <summary>
        /// This is null if BindingContext is anything else, so the handlers below rely on a
        /// GroupSelectPopupViewModel having been bound.
        /// </summary>
        public GroupSelectPopupViewModel ViewModel => BindingContext as GroupSelectPopupViewModel;

        public GroupSelectPopupPage() { }

        public GroupSelectPopupPage(GroupSelectPopupViewModel vm)
        {
            InitializeComponent();
            // Setting BindingContext triggers OnBindingContextChanged, which hooks the view
            // model's close event.
            BindingContext = vm;
        }

        #region Events
        protected override void OnAppearing()
        {
            base.OnAppearing();
            ViewModel.OnAppearing();
            DeviceOrientationHelper.LockOrientation();
        }

        protected override void OnDisappearing()
        {
            // Releases the lock taken in OnAppearing.
            DeviceOrientationHelper.UnlockOrientation();
            base.OnDisappearing();
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            ViewModel.CloseRequested += OnCloseRequested;
        }

        // https://github.com/rotorgames/Rg.Plugins.Popup
        protected override bool OnBackButtonPressed()
        {
            ViewModel.CancelCommand.Execute(null);
            return false;
        }
        #endregion


        private async void OnCloseRequested(object sender, EventArgs e)
        {
            await PopupNavigation.Instance.RemovePageAsync(this, true);
        }
        
        #region ListView
        /// <summary>
        /// Only Record items run TapCommand, with the tapped data object as its parameter; other
        /// item types are ignored.
        /// </summary>
        private void GroupListView_ItemTapped(object sender, Syncfusion.ListView.XForms.ItemTappedEventArgs e)
        {
            // Check the tap is on a record item

            if (e.ItemType == ItemType.Record)
            {
                // Invoke the command when item tapped

                ViewModel.TapCommand.Execute(e.ItemData);
            }
        }

        private void GroupListView_SwipeEnded(object sender, Syncfusion.ListView.XForms.SwipeEndedEventArgs e)
        {
            // Reset swipe-offset since it shouldn't swipe completely

            e.SwipeOffset = 0;

            // Invoke identify command
            var viewModel = e.ItemData as GroupSelectPopupItemViewModel;
            // If the swiped item is not a GroupSelectPopupItemViewModel, the command receives
            // null.
            ViewModel.IdentifyCommand.Execute(viewModel);
        }
        #endregion

        private async void ButtonCancel_Clicked(object sender, EventArgs e)
        {
            // Cancel button clicked -> invalidate dismiss
            ViewModel.CancelCommand.Execute(null);
            // After cancelling, the popup is removed here directly, whereas the back button only
            // runs CancelCommand.
            await PopupNavigation.Instance.RemovePageAsync(this, true);
        }
    }
}
