/*
 * Code-behind for a list of firmware-managed devices. It filters the list from the view model's
 * selected groups and links each record row to its item view model. It also keeps the scroll
 * position when the items source is replaced, and sends toolbar, tap, swipe and pull-to-refresh
 * gestures to view model commands or page navigation. Each async gesture handler is guarded by its
 * own SingleTapEnforcer and returns at once when TryEnter fails, so repeated taps are ignored
 * while a popup, animation or navigation is pending. OnItemsSourceChanging and
 * OnItemsSourceChanged share the saved scroll line and must run in that order.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.ComponentModel;

namespace Syrivan.Smart.Views
{
    using Syrivan.Smart.Common;
    using Syrivan.Smart.Helpers;
    using Syrivan.Smart.Localization;
    using Syrivan.Smart.Services;
    using Syrivan.Smart.ViewModels;
    using Syrivan.Zdb.Models;
    using Syncfusion.ListView.XForms;
    using Syncfusion.ListView.XForms.Control.Helpers;
    using Syncfusion.SfAutoComplete.XForms;
    using Syncfusion.SfPullToRefresh.XForms;
    using Xamarin.Essentials;
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ManageFirmwareListPage : ContentPage
    {
        private bool IsAdvancedMode => SettingsStorageService.IsAdvancedMode;

        /// <summary>
        /// Yields null when BindingContext is another type, but the constructor dereferences it
        /// right after InitializeComponent, so the XAML must set the binding context to this view
        /// model type.
        /// </summary>
        public ManageFirmwareListViewModel ViewModel => BindingContext as ManageFirmwareListViewModel;

        /// <summary>
        /// Separate guards per gesture, so a pending filter animation does not block a device tap,
        /// while a second tap on the same control is dropped.
        /// </summary>
        private SingleTapEnforcer batchSingleTap = new SingleTapEnforcer();
        private SingleTapEnforcer deviceLocatorSingleTap = new SingleTapEnforcer();
        private SingleTapEnforcer filterSingleTap = new SingleTapEnforcer();
        private SingleTapEnforcer deviceListItemSingleTap = new SingleTapEnforcer();

        #region LifeCycle
        public ManageFirmwareListPage()
        {
            InitializeComponent();

            // Filtering is applied in code because the filter is a delegate on the list's
            // DataSource rather than a bindable property.
            ViewModel.PropertyChanged += ViewModel_PropertyChanged;

            // The custom generator gives each record's item view model a reference to its visual
            // row, which the device locator animates later.
            DeviceListView.ItemGenerator = new ItemGeneratorExt(DeviceListView);
        }
        #endregion

        #region Internal Class
        private class ItemGeneratorExt : ItemGenerator
        {
            public ItemGeneratorExt(SfListView listView) : base(listView)
            { }

            /// <summary>
            /// Only record rows are built here; other item types fall to the base generator. A
            /// record whose data is not ManageFirmwareListItemViewModel still gets a plain row,
            /// just without the Layout link.
            /// </summary>
            protected override ListViewItem OnCreateListViewItem(int itemIndex, ItemType type, object data = null)
            {
                if (type == ItemType.Record)
                {
                    var item = new ListViewItem();

                    var deviceViewModel = data as ManageFirmwareListItemViewModel;
                    if (deviceViewModel != null)
                    {
                        deviceViewModel.Layout = item;
                    }

                    return item;
                }

                return base.OnCreateListViewItem(itemIndex, type, data);
            }
        }
        #endregion

        #region Page LifeCycle
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            await ViewModel.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            // The view model is told first, before the base page handles disappearing.
            ViewModel.OnDisappearing();
            
            base.OnDisappearing();
        }

        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a notification for this property refilters; changes to the collection are
            // picked up only if the view model raises it.
            if (e.PropertyName == nameof(ViewModel.FilterSelectedGroups))
            {
                if (ViewModel.FilterSelectedGroups.Count > 0)
                {
                    // A device is kept when any of its group memberships matches any selected
                    // group. Example: a device in groups 3 and 7 stays visible with {7} selected
                    // and is hidden with {2}. A device with no memberships is hidden whenever any
                    // group is selected.
                    DeviceListView.DataSource.Filter = item =>
                    {
                        var deviceItem = item as ManageFirmwareListItemViewModel;

                        return deviceItem.DbModel.GroupDevices.Any(x => ViewModel.FilterSelectedGroups.Any(y =>
                        {
                            var groupViewModel = y as FilterGroupViewModel;
                            return x.GroupId == groupViewModel.DbModel.GroupId;
                        }));
                    };
                }
                else
                {
                    // A null filter shows every device again.
                    DeviceListView.DataSource.Filter = null;
                }

                // Re-evaluates the display items against the filter just assigned, or shows all of
                // them again when it is null.
                DeviceListView.DataSource.RefreshFilter();
            }
        }
        #endregion

        #region Device List
        /// <summary>
        /// Procedure to perform before DB operations
        /// </summary>
        private void OnItemsSourceChanging(object sender, EventArgs e)
        {
            // Saves the first visible scroll line before the source is replaced, for
            // OnItemsSourceChanged to restore.
            listViewScrollLineIndex = DeviceListView.GetVisualContainer().ScrollRows.ScrollLineIndex;
        }

        private int listViewScrollLineIndex;

        /// <summary>
        /// Procedure to perform after DB operations
        /// </summary>
        private async void OnItemsSourceChanged(object sender, EventArgs e)
        {
            // Starts at the current time, so the wait below lasts at least 250 ms even if no
            // descendant is added.
            var mostRecentAddition = DateTime.Now;
            void Handler(object _sender, ElementEventArgs _e)
            {
                mostRecentAddition = DateTime.Now;
            }

            try
            {
                // Hidden while the rows rebuild, so the jump back to the saved line is not seen.
                DeviceListView.IsVisible = false;

                // If the number of devices have changed before and after the DB operation, the visual container will not reset its values accordingly.
                // However, waiting until the ListView itself stabilizes is not enough because the visual container will still take some measly time to update.
                // Hence, we have to monitor the visual container to detect whether it has updated its values.

                DeviceListView.DescendantAdded += Handler;

                // Waits until 250 ms pass with no new descendant. Example: additions at 100 and
                // 200 ms move the exit to 450 ms.
                while ((DateTime.Now - mostRecentAddition).TotalMilliseconds < 250)
                {
                    await Task.Yield();
                }

                DeviceListView.LayoutManager.ScrollToRowIndex(listViewScrollLineIndex, true);
            }
            finally
            {
                // In finally, so the handler is detached and the list shown again even if
                // scrolling throws.
                DeviceListView.DescendantAdded -= Handler;

                DeviceListView.IsVisible = true;
            }
        }
        #endregion

        #region Toolbar

        async void TbBatch_Clicked(object sender, EventArgs e)
        {
            if (!batchSingleTap.TryEnter())
            {
                return;
            }

            // The guard is released only after the push completes, so taps during the page
            // transition are dropped.
            await Navigation.PushAsync(new ManageFirmwareBatchUpgradePage());

            batchSingleTap.Leave();
        }

        async void TbDeviceLocator_Clicked(object sender, EventArgs e)
        {
            if (!deviceLocatorSingleTap.TryEnter())
            {
                return;
            }

            var locatorPopupViewModel = new DeviceLocatorPopupViewModel();

            try
            {
                // Cancelling the popup surfaces as TaskCanceledException, caught below so the
                // guard is still released.
                var device = await DeviceLocatorPopupHelper.ShowSelectableAsync(locatorPopupViewModel, true);

                var deviceViewModel = ViewModel.Devices.SingleOrDefault(x => x.DbModel.DeviceId == device.DeviceId);

                if (deviceViewModel != null)
                {
                    // The row index comes from DisplayItems, the filtered order shown, not from
                    // Devices.
                    DeviceListView.LayoutManager.ScrollToRowIndex(DeviceListView.DataSource.DisplayItems.IndexOf(deviceViewModel), false);

                    if (deviceViewModel.Layout is ListViewItem layout)
                    {
                        // Pulses the row to 70% size and back, 500 ms each way, to point it out.
                        await layout.ScaleTo(0.7, 500);
                        await layout.ScaleTo(1.0, 500);
                    }
                }
            }
            catch (TaskCanceledException)
            { }

            deviceLocatorSingleTap.Leave();
        }

        async void TbFilter_Clicked(object sender, EventArgs e)
        {
            if (!filterSingleTap.TryEnter())
            {
                return;
            }

            // With no devices there is nothing to filter, so the guard is released without
            // toggling the panel.
            if (ViewModel.IsEmpty)
            {
                filterSingleTap.Leave();
                return;
            }

            // The panel is made visible before fading in and hidden only after fading out, so both
            // animations can be seen.
            if (!AutoCompleteLayout.IsVisible)
            {
                AutoCompleteLayout.IsVisible = true;
                await AutoCompleteLayout.FadeTo(1, 250, Easing.CubicInOut);
            }
            else
            {
                await AutoCompleteLayout.FadeTo(0, 250, Easing.CubicInOut);
                AutoCompleteLayout.IsVisible = false;
            }

            filterSingleTap.Leave();
        }
        #endregion

        #region Device List Operation
        async void DeviceListView_ItemTapped(object sender, Syncfusion.ListView.XForms.ItemTappedEventArgs e)
        {
            if (!deviceListItemSingleTap.TryEnter())
            {
                return;
            }

            // Taps on headers or other non-record rows are ignored.
            if (e.ItemType != ItemType.Record)
            {
                deviceListItemSingleTap.Leave();
                return;
            }

            var device = e.ItemData as ManageFirmwareListItemViewModel;

            // Null strings are dropped, so an option whose translation is missing is left out. The
            // chosen text is matched against the same translations; Cancel or dismissal matches
            // none and does nothing.
            var action = await DisplayActionSheet(
                Translator.GetString("ActionTitleDeviceAction"),
                Translator.GetString("ButtonCancel"),
                null,
                new System.Collections.Generic.List<string>
                {
                    Translator.GetString("ButtonIdentify"),
                    Translator.GetString("ButtonInformation"),
                    Translator.GetString("ButtonReboot"),
                    Translator.GetString("ButtonQueryVersion"),
                    Translator.GetString("ButtonUpgradeFirmware"),
                }.Where(x => x != null).ToArray());

            if (action == Translator.GetString("ButtonIdentify"))
            {
                ViewModel.IdentifyCommand.Execute(device);
            }
            else if (action == Translator.GetString("ButtonInformation"))
            {
                ViewModel.InformationCommand.Execute(device);
            }
            else if (action == Translator.GetString("ButtonReboot"))
            {
                ViewModel.RebootCommand.Execute(device);
            }
            else if (action == Translator.GetString("ButtonQueryVersion"))
            {
                ViewModel.QueryVersionCommand.Execute(device);
            }
            else if (action == Translator.GetString("ButtonUpgradeFirmware"))
            {
                // A null IsUpToDate means the version query has not finished, so the user is asked
                // to wait and the guard is released early.
                if (device.IsUpToDate == null)
                {
                    await AlertService.DisplayOkAsync(
                        Translator.GetString("AlertTitleLoading"),
                        Translator.GetString("AlertMessageFirmwareVersionQueryIsInProgress"));

                    deviceListItemSingleTap.Leave();
                    return;
                }

                // The upgrade page gets the device's database model and the new version held on
                // its item view model.
                var viewModel = new ManageFirmwareUpgradeViewModel(device.DbModel, device.VersionNew);

                await Navigation.PushAsync(new ManageFirmwareUpgradePage(viewModel));
            }

            deviceListItemSingleTap.Leave();
        }
        #endregion

        #region PullToRefresh

        /// <summary>
        /// Any refresh failure is swallowed, and the finally block stops the refresh spinner in
        /// every case.
        /// </summary>
        async void PullToRefresh_Refreshing(object sender, EventArgs e)
        {
            try
            {
                await ViewModel.RefreshFirmwareVersion();
            }
            catch
            {
                return;
            }
            finally
            {
                PullToRefresh.IsRefreshing = false;
            }
        }

        private void DeviceListView_SwipeEnded(object sender, Syncfusion.ListView.XForms.SwipeEndedEventArgs e)
        {
            // Resetting the offset snaps the row back, so a finished swipe just runs Identify on
            // that device without opening swipe content; it uses no single-tap guard.
            e.SwipeOffset = 0;
            var device = e.ItemData as ManageFirmwareListItemViewModel;
            ViewModel.IdentifyCommand.Execute(device);
        }
        #endregion
    }
}
