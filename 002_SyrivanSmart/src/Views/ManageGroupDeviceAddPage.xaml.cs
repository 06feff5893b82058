/*
 * Code-behind for a page where the user picks devices from a list and passes the selection to the
 * view model to be added to a group. While the page is shown, gestures on the main page are turned
 * off, and they are turned back on when it disappears. Selecting rows asks the view model to
 * identify each newly selected device. Toolbar actions either locate a device through a popup and
 * scroll to it, or filter the list to all devices or to ungrouped devices only.
 */
using Syrivan.Smart.Common;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.Localization;
using Syrivan.Smart.ViewModels;
using Syrivan.Zdb.Models;
using Syncfusion.ListView.XForms;
using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Syrivan.Smart.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ManageGroupDeviceAddPage : ContentPage
    {
        /// <summary>
        /// Cast on each access, so it follows the current BindingContext and is null when that
        /// holds another type.
        /// </summary>
        public ManageGroupDeviceAddViewModel ViewModel => BindingContext as ManageGroupDeviceAddViewModel;

        /// <summary>
        /// Separate guards, so an open filter sheet does not block the locator and the reverse.
        /// </summary>
        SingleTapEnforcer filterSingleTap = new SingleTapEnforcer();
        SingleTapEnforcer deviceLocatorSingleTap = new SingleTapEnforcer();

        public ManageGroupDeviceAddPage()
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            App.GetMainPage().IsGestureEnabled = false;

            ViewModel.OnAppearing();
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

        private void DeviceListView_SelectionChanging(object sender, ItemSelectionChangingEventArgs e)
        {
            // Only newly added selections trigger identification; deselected rows trigger nothing.
            foreach (var item in e.AddedItems)
            {
                ViewModel.DeviceIdentifyCommand.Execute(item);
            }
        }

        private void ButtonAddDevices_Clicked(object sender, EventArgs e)
        {
            // Select is deferred, so the command sees SelectedItems as they are when it
            // enumerates; items of another type become null.
            var groupDevices = DeviceListView.SelectedItems.Select(x => x as ManageGroupDeviceAddItemViewModel);
            ViewModel.GroupDeviceAddCommand.Execute(groupDevices);
        }

        async void TbDeviceLocator_Clicked(object sender, EventArgs e)
        {
            // A tap arriving while the popup is still open is dropped here.
            if (!deviceLocatorSingleTap.TryEnter())
                return;

            var vm = new DeviceLocatorPopupViewModel();
            try
            {
                var device = await DeviceLocatorPopupHelper.ShowSelectableAsync(vm, true);
                // The rows here have no layout to animate, so the located device is only scrolled
                // to; a device that is not offered here gives null and nothing is scrolled.
                var item = ViewModel.Devices.SingleOrDefault(x => x.DbModel.DeviceId == device.DeviceId);
                if (item != null)
                    DeviceListView.LayoutManager.ScrollToRowIndex(DeviceListView.DataSource.DisplayItems.IndexOf(item), false);
            }
            catch (System.Threading.Tasks.TaskCanceledException) { }

            // Reached after a cancelled popup as well, because TaskCanceledException is swallowed
            // above.
            deviceLocatorSingleTap.Leave();
        }

        private async void TbFilter_Clicked(object sender, EventArgs e)
        {
            if (filterSingleTap.TryEnter() == false)
            {
                return;
            }

            var action = await DisplayActionSheet(
                Translator.GetString(nameof(AppResources.ActionTitleFilterType)),
                Translator.GetString(nameof(AppResources.ButtonCancel)), null,
                Translator.GetString(nameof(AppResources.ButtonAllDevices)),
                Translator.GetString(nameof(AppResources.ButtonUngroupedDevicesOnly))
            );

            // The action sheet returns the text of the tapped button, so it is matched against the
            // same translated strings; Cancel matches neither, keeps the current filter and only
            // refreshes it.
            if (action == Translator.GetString(nameof(AppResources.ButtonAllDevices)))
            {
                DeviceListView.DataSource.Filter = null;
            }
            else if (action == Translator.GetString(nameof(AppResources.ButtonUngroupedDevicesOnly)))
            {
                // Keeps only devices whose model has no group entries.
                DeviceListView.DataSource.Filter = (item) => (item as ManageGroupDeviceAddItemViewModel).DbModel.GroupDevices.Count() == 0;
            }

            DeviceListView.DataSource.RefreshFilter();

            filterSingleTap.Leave();
        }
    }
}
