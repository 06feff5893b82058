/*
 * Code-behind for a page that lists a group's devices in a Syncfusion list and turns toolbar
 * buttons, taps and swipes into page navigation or view-model commands. While the page is shown,
 * the main page's gesture is switched off, and it is switched back on when the page leaves. When
 * the list's items source is replaced, the scroll line is saved first and restored once rendering
 * settles. Each async handler has its own SingleTapEnforcer, and the handler returns at once when
 * TryEnter refuses. A custom item generator stores each record row's view on its view model so the
 * locator can animate that row.
 */
using System;
using System.Linq;
using Syrivan.Smart.Common;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.Localization;
using Syrivan.Smart.ViewModels;
using Syncfusion.ListView.XForms;
using Syncfusion.ListView.XForms.Control.Helpers;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ItemTappedEventArgs = Syncfusion.ListView.XForms.ItemTappedEventArgs;
using SwipeEndedEventArgs = Syncfusion.ListView.XForms.SwipeEndedEventArgs;

namespace Syrivan.Smart.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ManageGroupDeviceListPage : ContentPage
    {
        /// <summary>
        /// Written in OnItemsSourceChanging and read in OnItemsSourceChanged, so it only ever holds
        /// the value from the latest source change.
        /// </summary>
        int listViewScrollLineIndex;
        /// <summary>
        /// There is one guard per handler, so the add, locator and item-tap flows block repeats of
        /// themselves but not of each other.
        /// </summary>
        SingleTapEnforcer addSingleTap = new SingleTapEnforcer();
        SingleTapEnforcer deviceLocatorSingleTap = new SingleTapEnforcer();
        SingleTapEnforcer deviceListItemSingleTap = new SingleTapEnforcer();

        bool IsAdvancedMode => Services.SettingsStorageService.IsAdvancedMode;
        public ManageGroupDeviceListViewModel ViewModel => BindingContext as ManageGroupDeviceListViewModel;

        public ManageGroupDeviceListPage()
        {
            InitializeComponent();
            // Replaces the default generator so record rows get their layout stored on their view
            // model, which TbDeviceLocator_Clicked needs to animate the row.
            DeviceListView.ItemGenerator = new ItemGeneratorExt(DeviceListView);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // OnDisappearing sets this back to true, so the gesture is off only while this page is
            // showing.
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

        void OnItemsSourceChanging(object sender, EventArgs e)
        {
            // Captured before the source changes, while the old rows still define the scroll
            // position.
            listViewScrollLineIndex = DeviceListView.GetVisualContainer().ScrollRows.ScrollLineIndex;
        }

        async void OnItemsSourceChanged(object sender, EventArgs e)
        {
            var lastDescendantAdded = DateTime.Now;
            // Each added descendant pushes the timestamp forward, so the loop below ends only
            // after 250 ms pass with no additions; additions at 0, 100 and 180 ms end the wait
            // near 430 ms.
            EventHandler<ElementEventArgs> onDescendantAdded = (_sender, _e) => lastDescendantAdded = DateTime.Now;
            try
            {
                // The list stays hidden while rows rebuild, so the jump back to the saved line is
                // not seen.
                DeviceListView.IsVisible = false;

                DeviceListView.DescendantAdded += onDescendantAdded;

                while((DateTime.Now - lastDescendantAdded).TotalMilliseconds < 250) // Handle DescendantAdded rapidly fired within 250ms.
                    await System.Threading.Tasks.Task.Yield();

                DeviceListView.LayoutManager.ScrollToRowIndex(listViewScrollLineIndex, true);
            }
            finally
            {
                // The finally block detaches the handler and shows the list again even if the wait
                // or the scroll throws.
                DeviceListView.DescendantAdded -= onDescendantAdded;
                DeviceListView.IsVisible = true;
            }
        }

        async void TbAdd_Clicked(object sender, EventArgs e)
        {
            if (!addSingleTap.TryEnter())
                return;

            // The action sheet returns the chosen button's text, so the branches compare it with
            // the same translated strings, and Cancel matches neither branch.
            string result = await DisplayActionSheet(Translator.GetString("ActionTitleAddDevicesToGroup"), Translator.GetString("ButtonCancel"), null,
                Translator.GetString("ButtonIndividualDevices"),
                Translator.GetString("ButtonDevicesFromAnotherGroup"));

            if (result == Translator.GetString("ButtonIndividualDevices"))
            {
                var page = new ManageGroupDeviceAddPage();
                // The add page is given this group's DbModel, so it works on the same group shown
                // here.
                page.ViewModel.DbModel = ViewModel.DbModel;
                await Navigation.PushAsync(page);
            }
            else if (result == Translator.GetString("ButtonDevicesFromAnotherGroup"))
            {
                ViewModel.AddDevicesFromAnotherGroupCommand.Execute(null);
            }

            addSingleTap.Leave();
        }

        async void TbDeviceLocator_Clicked(object sender, EventArgs e)
        {
            if (!deviceLocatorSingleTap.TryEnter())
                return;

            var vm = new DeviceLocatorPopupViewModel();
            try
            {
                // If the popup is cancelled, the TaskCanceledException skips the rest and goes to
                // Leave; SingleOrDefault yields null when the device is not in this group.
                var device = await DeviceLocatorPopupHelper.ShowSelectableAsync(vm, true);
                var item = ViewModel.Devices.SingleOrDefault(x => x.DbModel.DeviceId == device.DeviceId);
                if (item != null)
                {
                    // The row index comes from DisplayItems, the list's displayed order, which is
                    // what the layout manager scrolls by.
                    DeviceListView.LayoutManager.ScrollToRowIndex(DeviceListView.DataSource.DisplayItems.IndexOf(item), false);

                    // Layout is set by ItemGeneratorExt only after a row has been generated for
                    // the item; if it is absent, the list only scrolls.
                    if (item.Layout is ListViewItem layout)
                    {
                        // The row shrinks to 70% over 500 ms and grows back over 500 ms, a
                        // one-second pulse that marks the located device.
                        await layout.ScaleTo(0.7, 500);
                        await layout.ScaleTo(1, 500);
                    }
                }
            }
            catch (System.Threading.Tasks.TaskCanceledException) { }

            // A cancelled locator popup reaches here through the empty catch and only releases the
            // guard.
            deviceLocatorSingleTap.Leave();
        }

        async void DeviceListView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            if (!deviceListItemSingleTap.TryEnter())
                return;

            // Taps on rows other than records release the guard straight away and do nothing else.
            if (e.ItemType != ItemType.Record)
            {
                deviceListItemSingleTap.Leave();
                return;
            }
            var device = e.ItemData as ManageGroupDeviceListItemViewModel;

            // Force-remove is listed only in advanced mode, and null entries are filtered out
            // before ToArray.
            string result = await DisplayActionSheet(Translator.GetString("ActionTitleDeviceAction"), Translator.GetString("ButtonCancel"), null,
                 new System.Collections.Generic.List<string>()
                 {
                     Translator.GetString("ButtonIdentify"),
                     Translator.GetString("ButtonInformation"),
                     Translator.GetString("ButtonEdit"),
                     Translator.GetString("ButtonConfigure"),
                     Translator.GetString("ButtonReboot"),
                     Translator.GetString("ButtonRemoveFromGroup"),
                     IsAdvancedMode ? Translator.GetString("ButtonForceRemoveFromGroup") : null
                 }.Where(x => x != null).ToArray());

            if (result == Translator.GetString("ButtonIdentify"))
            {
                ViewModel.DeviceIdentifyCommand.Execute(device);
            }
            else if (result == Translator.GetString("ButtonInformation"))
            {
                ViewModel.DeviceInformationCommand.Execute(device);
            }
            else if (result == Translator.GetString("ButtonEdit"))
            {
                // The Edit and Configure pages both receive the tapped device's DbModel.
                var page = new ManageDeviceEditPage();
                page.ViewModel.DbModel = device.DbModel;
                await Navigation.PushAsync(page);
            }
            else if (result == Translator.GetString("ButtonConfigure"))
            {
                var page = new ManageDeviceConfigurePage();
                page.ViewModel.DbModel = device.DbModel;
                await Navigation.PushAsync(page);
            }
            else if (result == Translator.GetString("ButtonReboot"))
            {
                ViewModel.RebootCommand.Execute(device);
            }
            else if (result == Translator.GetString("ButtonRemoveFromGroup"))
            {
                ViewModel.DeviceRemoveCommand.Execute(device);
            }
            else if (result == Translator.GetString("ButtonForceRemoveFromGroup"))
            {
                ViewModel.DeviceForceRemoveCommand.Execute(device);
            }

            // The guard is released only after the chosen push or command has been started.
            deviceListItemSingleTap.Leave();
        }

        void DeviceListView_SwipeEnded(object sender, SwipeEndedEventArgs e)
        {
            // Resetting the offset returns the row to its resting place, so a finished swipe only
            // runs the Identify command.
            e.SwipeOffset = 0;

            var device = e.ItemData as ManageGroupDeviceListItemViewModel;
            ViewModel.DeviceIdentifyCommand.Execute(device);
        }

        /// <summary>
        /// A generator subclass that changes only how record rows are created.
        /// </summary>
        class ItemGeneratorExt : ItemGenerator
        {
            public ItemGeneratorExt(SfListView listView) : base(listView)
            {
            }

            protected override ListViewItem OnCreateListViewItem(int itemIndex, ItemType type, object data = null)
            {
                if (type == ItemType.Record)
                {
                    // Record rows get a plain ListViewItem whose reference is stored on its
                    // ManageGroupDeviceListItemViewModel; every other item type is built by the
                    // base generator.
                    var item = new ListViewItem();
                    var vm = data as ManageGroupDeviceListItemViewModel;
                    if (vm != null)
                        vm.Layout = item;
                    return item;
                }
                return base.OnCreateListViewItem(itemIndex, type, data);
            }
        }
    }
}
