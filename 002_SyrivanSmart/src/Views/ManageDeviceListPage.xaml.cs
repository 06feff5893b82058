/*
 * Code-behind for a device list page. It filters the Syncfusion list by the groups selected in the
 * view model, and keeps the scroll position when the items source is replaced. Toolbar and item
 * taps are turned into action sheets, page navigation or view model commands. Each tap handler has
 * its own SingleTapEnforcer: it returns early if TryEnter fails and calls Leave on the paths
 * shown, so a repeated tap during an awaited dialog is ignored. A custom item generator stores
 * each record row's ListViewItem on its view model so the locator can animate that row.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Syrivan.Smart.Common;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.Services;
using Syrivan.Smart.ViewModels;
using Syncfusion.ListView.XForms;
using Syncfusion.ListView.XForms.Control.Helpers;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ItemTappedEventArgs = Syncfusion.ListView.XForms.ItemTappedEventArgs;
using SwipeEndedEventArgs = Syncfusion.ListView.XForms.SwipeEndedEventArgs;

namespace Syrivan.Smart.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ManageDeviceListPage : ContentPage
    {
        /// <summary>
        /// Written by OnItemsSourceChanging just before the source is swapped, then read by
        /// OnItemsSourceChanged to scroll back to the same row.
        /// </summary>
        int listViewScrollLineIndex;
        bool IsAdvancedMode => SettingsStorageService.IsAdvancedMode;
        /// <summary>
        /// The constructor dereferences this right after InitializeComponent, so the XAML must
        /// already have set a ManageDeviceListViewModel as BindingContext.
        /// </summary>
        public ManageDeviceListViewModel ViewModel => BindingContext as ManageDeviceListViewModel;

        /// <summary>
        /// Separate enforcers let a pending dialog on one button block only repeat taps of that
        /// same button.
        /// </summary>
        SingleTapEnforcer addSingleTap = new SingleTapEnforcer();
        SingleTapEnforcer deviceLocatorSingleTap = new SingleTapEnforcer();
        SingleTapEnforcer filterSingleTap = new SingleTapEnforcer();
        SingleTapEnforcer deviceListItemSingleTap = new SingleTapEnforcer();

        public ManageDeviceListPage()
        {
            InitializeComponent();

            ViewModel.PropertyChanged += ViewModel_PropertyChanged;
            // Swaps in the nested generator so record rows get their ListViewItem recorded on the
            // item view model.
            DeviceListView.ItemGenerator = new ItemGeneratorExt(DeviceListView);
        }

        protected async override void OnAppearing()
        {
            base.OnAppearing();

            await ViewModel.OnAppearing();
        }

        void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ViewModel.FilterSelectedGroups))
            {
                if (ViewModel.FilterSelectedGroups.Count > 0)
                {
                    // A device is kept when any of its GroupDevices has a GroupId equal to any
                    // selected group's GroupId. For example, with groups {3} selected, a device in
                    // groups {1,3} is shown and a device in no group is hidden.
                    DeviceListView.DataSource.Filter = item => (item as ManageDeviceListItemViewModel).DbModel.GroupDevices.Any(x => ViewModel.FilterSelectedGroups.Any(y =>
                    {
                        var group = y as FilterGroupViewModel;
                        return x.GroupId == group.DbModel.GroupId;
                    }));
                }
                else
                {
                    // With no groups selected, clearing the filter shows every device again.
                    DeviceListView.DataSource.Filter = null;
                }

                // The new or cleared predicate only takes effect once the filter is refreshed.
                DeviceListView.DataSource.RefreshFilter();
            }
        }

        void OnItemsSourceChanging(object sender, EventArgs e)
        {
            listViewScrollLineIndex = SfListViewHelper.GetVisualContainer(DeviceListView).ScrollRows.ScrollLineIndex;
        }

        async void OnItemsSourceChanged(object sender, EventArgs e)
        {
            // The list is hidden while rows are rebuilt. The loop yields to the UI until 250 ms
            // pass with no new descendant, which is treated as the end of row generation, and only
            // then restores the saved scroll line.
            var lastDescendantAdded = DateTime.Now;
            void onDescendantAdded(object _sender, ElementEventArgs _e) => lastDescendantAdded = DateTime.Now;

            try
            {
                DeviceListView.IsVisible = false;

                DeviceListView.DescendantAdded += onDescendantAdded;

                while ((DateTime.Now - lastDescendantAdded).TotalMilliseconds < 250)
                {
                    await Task.Yield();
                }

                DeviceListView.LayoutManager.ScrollToRowIndex(listViewScrollLineIndex, true);
            }
            finally
            {
                // The finally block detaches the local handler and shows the list again even if
                // waiting or scrolling throws.
                DeviceListView.DescendantAdded -= onDescendantAdded;

                DeviceListView.IsVisible = true;
            }
        }

        async void TbAdd_Clicked(object sender, EventArgs e)
        {
            if (!addSingleTap.TryEnter()) return;

            // The sheet returns the label that was tapped. It is matched against the same
            // translated strings, so Cancel or dismissing the sheet matches neither branch.
            var action = await DisplayActionSheet(Localization.Translator.GetString("ActionTitleSearchMode"), Localization.Translator.GetString("ButtonCancel"), null, Localization.Translator.GetString("ButtonMeshMode"), Localization.Translator.GetString("ButtonDirectMode"));

            if (action == Localization.Translator.GetString("ButtonMeshMode"))
            {
                await Navigation.PushAsync(new ManageDeviceAddMeshPage());
            }
            else if (action == Localization.Translator.GetString("ButtonDirectMode"))
            {
                await Navigation.PushAsync(new ManageDeviceAddDirectPage());
            }

            addSingleTap.Leave();
        }

        async void TbDeviceLocator_Clicked(object sender, EventArgs e)
        {
            if (!deviceLocatorSingleTap.TryEnter()) return;

            var vm = new DeviceLocatorPopupViewModel();

            try
            {
                // A cancelled popup surfaces as TaskCanceledException, which the empty catch
                // swallows so Leave below is still reached.
                var device = await DeviceLocatorPopupHelper.ShowSelectableAsync(vm, true);

                // Matches by DeviceId. If no list item matches, the list is left untouched.
                var item = ViewModel.Devices.SingleOrDefault(x => x.DbModel.DeviceId == device.DeviceId);

                if (item != null)
                {
                    // The index comes from DisplayItems, the filtered and displayed sequence, so
                    // the scroll target matches the visible row order.
                    DeviceListView.LayoutManager.ScrollToRowIndex(DeviceListView.DataSource.DisplayItems.IndexOf(item), false);

                    // Layout is set by ItemGeneratorExt when the row is created. The row shrinks
                    // to 0.7 and grows back to 1, each over 500 ms, to point out the located
                    // device.
                    if (item.Layout is ListViewItem layout)
                    {
                        await layout.ScaleTo(0.7, 500);

                        await layout.ScaleTo(1, 500);
                    }
                }
            }
            catch (TaskCanceledException)
            {

            }

            deviceLocatorSingleTap.Leave();
        }

        async void TbFilter_Clicked(object sender, EventArgs e)
        {
            if (!filterSingleTap.TryEnter()) return;

            // Filtering an empty list is pointless, so the enforcer is released before the early
            // return to keep the button usable.
            if (ViewModel.IsEmpty)
            {
                filterSingleTap.Leave();
                return;
            }

            // Toggles the filter panel. It is made visible before fading in and hidden only after
            // fading out, so both fades are seen.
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

        async void DeviceListView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            if (!deviceListItemSingleTap.TryEnter()) return;

            // Taps on non-record rows, such as headers, are ignored, but the enforcer is still
            // released.
            if (e.ItemType != ItemType.Record)
            {
                deviceListItemSingleTap.Leave();
                return;
            }

            var device = e.ItemData as ManageDeviceListItemViewModel;

            // Groups is offered only for groupable profiles and Force Delete only in advanced
            // mode. Their null placeholders are removed by the Where filter.
            var action = await DisplayActionSheet(Localization.Translator.GetString("ActionTitleDeviceAction"), Localization.Translator.GetString("ButtonCancel"), null, new System.Collections.Generic.List<string>
            {
                Localization.Translator.GetString("ButtonIdentify"),
                Localization.Translator.GetString("ButtonInformation"),
                Localization.Translator.GetString("ButtonEdit"),
                Localization.Translator.GetString("ButtonConfigure"),
                ProfileInformationHelper.IsGroupable(device.DbModel.ProfileId) ? Localization.Translator.GetString("ButtonGroups") : null,
                Localization.Translator.GetString("ButtonDelete"),
                Localization.Translator.GetString("ButtonReboot"),
                IsAdvancedMode ? Localization.Translator.GetString("ButtonForceDelete") : null
            }.Where(x => x != null).ToArray());

            if (action == Localization.Translator.GetString("ButtonIdentify"))
            {
                ViewModel.DeviceIdentifyCommand.Execute(device);
            }
            else if (action == Localization.Translator.GetString("ButtonInformation"))
            {
                ViewModel.DeviceInformationCommand.Execute(device);
            }
            else if (action == Localization.Translator.GetString("ButtonEdit"))
            {
                // The Edit, Groups and Configure pages each get the device's DbModel on their view
                // model before the push.
                var page = new ManageDeviceEditPage();
                page.ViewModel.DbModel = device.DbModel;
                
                await Navigation.PushAsync(page);
            }
            else if (action == Localization.Translator.GetString("ButtonGroups"))
            {
                var page = new ManageDeviceGroupListPage();
                page.ViewModel.DbModel = device.DbModel;

                await Navigation.PushAsync(page);
            }
            else if (action == Localization.Translator.GetString("ButtonConfigure"))
            {
                var page = new ManageDeviceConfigurePage();
                page.ViewModel.DbModel = device.DbModel;

                await Navigation.PushAsync(page);
            }
            else if (action == Localization.Translator.GetString("ButtonDelete"))
            {
                ViewModel.DeviceDeleteCommand.Execute(device);
            }
            else if (action == Localization.Translator.GetString("ButtonReboot"))
            {
                ViewModel.RebootCommand.Execute(device);
            }
            else if (action == Localization.Translator.GetString("ButtonForceDelete"))
            {
                ViewModel.ForceDeleteCommand.Execute(device);
            }

            deviceListItemSingleTap.Leave();
        }

        void DeviceListView_SwipeEnded(object sender, SwipeEndedEventArgs e)
        {
            // Resetting the offset snaps the row back. A swipe is a shortcut for Identify and runs
            // no other action.
            e.SwipeOffset = 0;

            var device = e.ItemData as ManageDeviceListItemViewModel;

            ViewModel.DeviceIdentifyCommand.Execute(device);
        }

        class ItemGeneratorExt : ItemGenerator
        {
            public ItemGeneratorExt(SfListView listView) : base(listView)
            {
            }

            /// <summary>
            /// Only Record rows get a plain ListViewItem tied to their view model; every other row
            /// type uses the base generator.
            /// </summary>
            protected override ListViewItem OnCreateListViewItem(int itemIndex, ItemType type, object data = null)
            {
                if (type == ItemType.Record)
                {
                    var layout = new ListViewItem();

                    var vm = data as ManageDeviceListItemViewModel;

                    if (vm != null)
                    {
                        // Keeps a reference to the row's visual so TbDeviceLocator_Clicked can
                        // scale it.
                        vm.Layout = layout;
                    }

                    return layout;
                }

                return base.OnCreateListViewItem(itemIndex, type, data);
            }
        }
    }
}
