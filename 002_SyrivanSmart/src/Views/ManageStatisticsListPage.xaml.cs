/*
 * Code-behind for a page that lists devices in an SfListView. It adds a toolbar filter panel, a
 * device-locator popup and an action sheet for each device. A custom item generator hands each
 * record's ListViewItem to its item view model, so the page can later animate a located row. Group
 * filtering is applied to the list's data source when a FilterSelectedGroups change arrives. The
 * scroll position is captured before an items-source change and restored once the list stops
 * adding descendants. Tap handlers share a TryEnter/Leave gate, and statistics-view requests push
 * the matching hour, day or week graph page.
 */
using Syrivan.Smart.Common;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.Localization;
using Syrivan.Smart.ViewModels;
using Syrivan.Zdb.Models;
using Syncfusion.DataSource;
using Syncfusion.DataSource.Extensions;
using Syncfusion.ListView.XForms;
using Syncfusion.ListView.XForms.Control.Helpers;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Syncfusion.SfAutoComplete.XForms;
using ItemTappedEventArgs = Syncfusion.ListView.XForms.ItemTappedEventArgs;
using SwipeEndedEventArgs = Syncfusion.ListView.XForms.SwipeEndedEventArgs;

namespace Syrivan.Smart.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ManageStatisticsListPage : ContentPage
    {
        /// <summary>
        /// Null when BindingContext is not a ManageStatisticsListViewModel; the handlers below
        /// dereference it without checking.
        /// </summary>
        public ManageStatisticsListViewModel ViewModel => BindingContext as ManageStatisticsListViewModel;

        /// <summary>
        /// Row index saved in OnItemsSourceChanging and scrolled back to at the end of
        /// OnItemsSourceChanged.
        /// </summary>
        private int listViewScrollLineIndex = 0;

        /// <summary>
        /// Each control has its own enforcer, so an open locator popup does not block filter or
        /// list-item taps.
        /// </summary>
        private SingleTapEnforcer deviceLocatorSingleTap = new SingleTapEnforcer();
        private SingleTapEnforcer filterSingleTap = new SingleTapEnforcer();
        private SingleTapEnforcer deviceListItemSingleTap = new SingleTapEnforcer();

        private class ItemGeneratorExt : ItemGenerator
        {
            public ItemGeneratorExt(SfListView listView) : base(listView)
            {
            }

            /// <summary>
            /// Only record rows get a ListViewItem created here and stored in the item view model's
            /// Layout. Headers and other item types fall through to the base generator.
            /// </summary>
            protected override ListViewItem OnCreateListViewItem(int itemIndex, ItemType type, object data = null)
            {
                if (type == ItemType.Record)
                {
                    var listViewItem = new ListViewItem();
                    if (data is ManageStatisticsListItemViewModel)
                    {
                        (data as ManageStatisticsListItemViewModel).Layout = listViewItem;
                    }
                    return listViewItem;
                }
                return base.OnCreateListViewItem(itemIndex, type, data);
            }
        }

        public ManageStatisticsListPage()
        {
            InitializeComponent();

            DeviceListView.ItemGenerator = new ItemGeneratorExt(DeviceListView);
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            await ViewModel.OnAppearing();
        }

        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ViewModel.FilterSelectedGroups))
            {
                // An empty selection clears the filter so every device shows, rather than none.
                if (ViewModel.FilterSelectedGroups.Count() > 0)
                {
                    DeviceListView.DataSource.Filter = (item) =>
                    {
                        var row = item as ManageStatisticsListItemViewModel;
                        // Keeps a row if any of its group links has a GroupId equal to a selected
                        // group's GroupId. Example: a device in groups 3 and 7 is shown when 7 is
                        // selected and hidden when only 5 is.
                        return row.DbModel.GroupDevices.Where(x => ViewModel.FilterSelectedGroups.Where(y => (y as FilterGroupViewModel).DbModel.GroupId == x.GroupId).Any()).Any();
                    };
                }
                else
                {
                    DeviceListView.DataSource.Filter = null;
                }

                // Re-runs the predicate, or its removal, over the current items so the list
                // updates.
                DeviceListView.DataSource.RefreshFilter();
            }
        }

        private void OnItemsSourceChanging(object sender, EventArgs e)
        {
            // Read before the new items load, so the position can be restored afterwards.
            listViewScrollLineIndex = DeviceListView.GetVisualContainer().ScrollRows.ScrollLineIndex;
        }

        private async void OnItemsSourceChanged(object sender, EventArgs e)
        {
            DateTime lastDescendantAdded = DateTime.Now;
            // Every added descendant resets the timestamp, so the loop below ends only after 250
            // ms pass with no additions.
            EventHandler<ElementEventArgs> onDescendantAdded = (_sender, _e) =>
            {
                lastDescendantAdded = DateTime.Now;
            };
            try
            {
                // The list stays hidden until the scroll is restored; the finally block shows it
                // again even if scrolling throws.
                DeviceListView.IsVisible = false;

                DeviceListView.DescendantAdded += onDescendantAdded;

                while ((DateTime.Now - lastDescendantAdded).TotalMilliseconds < 250)
                {
                    // Yielding hands control back between checks so rows can keep being added
                    // during the wait.
                    await Task.Yield();
                }

                DeviceListView.LayoutManager.ScrollToRowIndex(listViewScrollLineIndex, true);
            }
            finally
            {
                DeviceListView.DescendantAdded -= onDescendantAdded;
                DeviceListView.IsVisible = true;
            }
        }

        private async void TbDeviceLocator_Clicked(object sender, EventArgs e)
        {
            if (!deviceLocatorSingleTap.TryEnter())
            {
                return;
            }

            var popupViewModel = new DeviceLocatorPopupViewModel();
            try
            {
                // A TaskCanceledException from the popup is swallowed below, and Leave is still
                // reached.
                var device = await DeviceLocatorPopupHelper.ShowSelectableAsync(popupViewModel, true);
                // Null when the picked device is not in the list; SingleOrDefault throws if two
                // items share a DeviceId.
                var result = ViewModel.Devices.SingleOrDefault(x => x.DbModel.DeviceId == device.DeviceId);
                if (result != null)
                {
                    // The index is taken from DisplayItems, the filtered view the list actually
                    // shows.
                    DeviceListView.LayoutManager.ScrollToRowIndex(DeviceListView.DataSource.DisplayItems.IndexOf(result), false);
                    // Layout is set by ItemGeneratorExt. The row pulses down to 0.7 and back, over
                    // about one second in total.
                    if (result.Layout is ListViewItem listViewItem)
                    {
                        await listViewItem.ScaleTo(0.7, 500);
                        await listViewItem.ScaleTo(1, 500);
                    }
                }
            }
            catch (TaskCanceledException)
            {

            }

            deviceLocatorSingleTap.Leave();
        }

        private async void TbFilter_Clicked(object sender, EventArgs e)
        {
            if (!filterSingleTap.TryEnter())
            {
                return;
            }

            // With nothing listed there is nothing to filter, so the gate is released and the
            // handler returns.
            if (ViewModel.IsEmpty)
            {
                filterSingleTap.Leave();
                return;
            }

            // On show, the panel is made visible before fading in. On hide, it fades out first and
            // only then leaves the layout.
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

        private async void DeviceListView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            if (!deviceListItemSingleTap.TryEnter())
            {
                return;
            }

            // Non-record rows such as headers are ignored, and the gate is released.
            if (e.ItemType != ItemType.Record)
            {
                deviceListItemSingleTap.Leave();
                return;
            }

            var device = e.ItemData as ManageStatisticsListItemViewModel;
            // The chosen label is compared with the same translated strings. Cancel or a dismissal
            // matches none of them, so no command runs.
            var action = await DisplayActionSheet(Translator.GetString("ActionTitleDeviceAction"), Translator.GetString("ButtonCancel"), null, Translator.GetString("ButtonIdentify"), Translator.GetString("ButtonSummary"), Translator.GetString("ButtonGraph"));
            if (action == Translator.GetString("ButtonIdentify"))
            {
                ViewModel.IdentifyCommand.Execute(device);
            }
            else if (action == Translator.GetString("ButtonSummary"))
            {
                ViewModel.SummaryCommand.Execute(device);
            }
            else if (action == Translator.GetString("ButtonGraph"))
            {
                ViewModel.GraphCommand.Execute(device);
            }

            deviceListItemSingleTap.Leave();
        }

        /// <summary>
        /// The view model is cast to the graph type that matches ViewType. Any other ViewType
        /// pushes nothing.
        /// </summary>
        private async void OnStatisticsViewRequested(object sender, StatisticsViewRequestedEventArgs e)
        {
            switch (e.ViewType)
            {
                case StatisticsViewType.Hour:
                    {
                        await Navigation.PushAsync(new ManageStatisticsGraphHourPage(e.ViewModel as ManageStatisticsGraphHourViewModel));
                        break;
                    }
                case StatisticsViewType.Day:
                    {
                        await Navigation.PushAsync(new ManageStatisticsGraphDayPage(e.ViewModel as ManageStatisticsGraphDayViewModel));
                        break;
                    }
                case StatisticsViewType.Week:
                    {
                        await Navigation.PushAsync(new ManageStatisticsGraphWeekPage(e.ViewModel as ManageStatisticsGraphWeekViewModel));
                        break;
                    }
            }
        }

        private void DeviceListView_SwipeEnded(object sender, SwipeEndedEventArgs e)
        {
            // Resetting the offset snaps the row back. A completed swipe runs Identify, the same
            // as choosing it in the action sheet.
            e.SwipeOffset = 0;

            var device = e.ItemData as ManageStatisticsListItemViewModel;
            ViewModel.IdentifyCommand.Execute(device);
        }
    }
}
