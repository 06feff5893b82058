/*
 * Code-behind for a page that lists mesh devices and turns taps, selection changes and toolbar
 * choices into view-model commands. While the page is visible, the screen stays on and the main
 * page's gestures are disabled. Both are restored when it disappears. Tapping a row sends
 * Identify, selecting a row sends On, deselecting sends Off, and the add button passes the current
 * selection to AddDevicesCommand. The menu's "all" actions pass uint.MaxValue as the device id.
 */
using Syrivan.Smart.Localization;
using Syrivan.Smart.Services;
using Syrivan.Smart.ViewModels;
using Syncfusion.ListView.XForms;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Syrivan.Smart.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ManageDeviceAddMeshPage : ContentPage
    {
        /// <summary>
        /// The handlers below call commands on this without a null check, so BindingContext must
        /// already be a ManageDeviceAddMeshViewModel before the page appears.
        /// </summary>
        public ManageDeviceAddMeshViewModel ViewModel => BindingContext as ManageDeviceAddMeshViewModel;

        public ManageDeviceAddMeshPage()
        {
            InitializeComponent();
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            DeviceDisplay.KeepScreenOn = true;

            App.GetMainPage().IsGestureEnabled = false;

            // The screen and gesture settings are applied before this await, so they take effect
            // even while the view model is still loading.
            await ViewModel.OnAppearing();
        }

        protected override async void OnDisappearing()
        {
            // Teardown runs in the reverse order of OnAppearing: the view model stops first, then
            // gestures and the screen setting are restored.
            await ViewModel.OnDisappearing();

            App.GetMainPage().IsGestureEnabled = true;

            DeviceDisplay.KeepScreenOn = false;

            base.OnDisappearing();
        }

        async void OnCloseRequested(object sender, EventArgs e)
        {
            await Navigation.PopAsync();
        }

        void TbRefresh_Clicked(object sender, EventArgs e)
        {
            ViewModel.RefreshCommand.Execute(null);
        }

        async void TbControl_Clicked(object sender, EventArgs e)
        {
            string action = await DisplayActionSheet(
                Translator.GetString("ActionTitleAction"),
                Translator.GetString("ButtonCancel"), null,
                Translator.GetString("ButtonAllIdentify"),
                Translator.GetString("ButtonAllOn"),
                Translator.GetString("ButtonAllOff"),
                Translator.GetString("ButtonReboot")
            );

            // DisplayActionSheet returns the label of the chosen button, so it is compared against
            // the same translated strings. Cancel or dismissal matches none of them and does
            // nothing.
            if (action == Translator.GetString("ButtonAllIdentify")) {
                ViewModel.IdentifyCommand.Execute(uint.MaxValue);
            } else if (action == Translator.GetString("ButtonAllOn")) {
                ViewModel.OnCommand.Execute(uint.MaxValue);
            } else if (action == Translator.GetString("ButtonAllOff")) {
                ViewModel.OffCommand.Execute(uint.MaxValue);
            } else if (action == Translator.GetString("ButtonReboot")) {
                // Reboot is the only action that asks for confirmation first.
                bool confirm = await AlertService.DisplayYesNoAsync(
                    Translator.GetString("AlertTitleConfirmation"),
                    Translator.GetString("AlertMessageConfirmAllReboot")
                );

                if (confirm) {
                    ViewModel.RebootCommand.Execute(uint.MaxValue);
                }
            }
        }

        void DeviceListView_ItemTapped(object sender, Syncfusion.ListView.XForms.ItemTappedEventArgs e)
        {
            // Taps on non-record rows, such as headers, are ignored because their ItemData is not
            // a device item.
            if (e.ItemType != ItemType.Record) {
                return;
            }

            ManageDeviceAddMeshListItemViewModel item = e.ItemData as ManageDeviceAddMeshListItemViewModel;
            ViewModel.IdentifyCommand.Execute(item.DeviceId);
        }


        /// <summary>
        /// Adding an item to the selection turns that device on, and removing it turns it off.
        /// </summary>
        void DeviceListView_SelectionChanging(object sender, ItemSelectionChangingEventArgs e)
        {
            //SelectedItems 추가 이벤트
            foreach (ManageDeviceAddMeshListItemViewModel addedItem in e.AddedItems) {
                ViewModel.OnCommand.Execute(addedItem.DeviceId);
            }

            //SelectedItems 삭제 이벤트
            foreach (ManageDeviceAddMeshListItemViewModel removeItem in e.RemovedItems) {
                ViewModel.OffCommand.Execute(removeItem.DeviceId);
            }
        }

        void ButtonAddDevices_Clicked(object sender, EventArgs e)
        {
            // Select is lazy, so the items are copied into a new List. The command then gets a
            // snapshot that later selection changes cannot alter.
            IEnumerable<ManageDeviceAddMeshListItemViewModel> selectedDevices = DeviceListView.SelectedItems.Select(x => x as ManageDeviceAddMeshListItemViewModel);
            ViewModel.AddDevicesCommand.Execute(new List<ManageDeviceAddMeshListItemViewModel>(selectedDevices));
        }
    }
}
