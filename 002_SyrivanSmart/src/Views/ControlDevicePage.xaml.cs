/*
 * Forwards page appearing and disappearing to the view model, rebuilds the device list filter when
 * the selected filter groups change, and turns pull-to-refresh, left swipes and taps on list
 * records into view model commands. The view model is read from BindingContext, so
 * InitializeComponent must set it before the constructor subscribes to PropertyChanged, or that
 * subscription throws.
 */
using System;

using Xamarin.Forms;
using Syncfusion.ListView.XForms;
using Syncfusion.SfComboBox.XForms;
using Syrivan.Smart.ViewModels;
using Syrivan.Smart.Common;
using Syrivan.Zdb.Models;
using System.Collections.Generic;
using Syncfusion.SfAutoComplete.XForms;
using System.Linq;
using Plugin.BLE.Abstractions.Contracts;
using Syncfusion.SfPullToRefresh.XForms;
using System.Threading.Tasks;
using ItemTappedEventArgs = Syncfusion.ListView.XForms.ItemTappedEventArgs;
using SwipeEndedEventArgs = Syncfusion.ListView.XForms.SwipeEndedEventArgs;
using SwipeDirection = Syncfusion.ListView.XForms.SwipeDirection;

namespace Syrivan.Smart.Views
{
    public partial class ControlDevicePage : ContentPage
    {
        /// <summary>
        /// The "as" cast yields null when BindingContext holds another type.
        /// </summary>
        public ControlDeviceViewModel ViewModel => BindingContext as ControlDeviceViewModel;

        public ControlDevicePage()
        {
            InitializeComponent();

            ViewModel.PropertyChanged += ViewModel_PropertyChanged;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // The view model starts after the base page on appearing and stops before it on
            // disappearing.
            this.ViewModel.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            this.ViewModel.OnDisappearing();
            base.OnDisappearing();
        }

        private void ViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ControlDeviceViewModel.FilterSelectedGroups))
            {
                if (ViewModel.FilterSelectedGroups.Count > 0)
                {
                    // A device is kept when any of its group links matches the GroupId of any
                    // selected group; for example, a device linked to groups 3 and 7 with group 7
                    // selected stays visible.
                    DeviceListView.DataSource.Filter = item =>
                    {
                        return (item as ControlDeviceItemViewModel).DbModel.GroupDevices.Any(x =>
                            ViewModel.FilterSelectedGroups.Any(y => 
                                x.GroupId == (y as FilterGroupViewModel).DbModel.GroupId
                            )
                        );
                    };
                }
                else
                    DeviceListView.DataSource.Filter = null;
                // Reapplies the current predicate, or no filtering when it is null, to the items
                // already in the list.
                DeviceListView.DataSource.RefreshFilter();
            }
        }

        private async void PullToRefresh_Refreshing(object sender, EventArgs e)
        {
            PullToRefresh.IsRefreshing = true;
            ViewModel.RefreshCommand.Execute(null);
            // Execute is not awaited, so the spinner shows for a fixed two seconds whatever the
            // command takes.
            await Task.Delay(2000);
            PullToRefresh.IsRefreshing = false;
        }

        private async void DeviceListView_SwipeEnded(object sender, SwipeEndedEventArgs e)
        {
            // Snaps the item back so the swipe only opens the action sheet.
            e.SwipeOffset = 0;

            if (e.SwipeDirection == SwipeDirection.Left)
            {
                var selectedDevice = e.ItemData as ControlDeviceItemViewModel;
                var isFavorite = selectedDevice.DbModel.IsFavorite;

                // The second label depends on IsFavorite being exactly true, so false or null
                // offers adding.
                var buttons = new List<string>()
                {
                    Localization.Translator.GetString("ButtonIdentify"),
                    (isFavorite == true) ?
                        Localization.Translator.GetString("ButtonRemoveFromFavorite") :
                        Localization.Translator.GetString("ButtonAddToFavorite"),
                };

                var action = await DisplayActionSheet(
                    Localization.Translator.GetString("ActionTitleDeviceAction"),
                    Localization.Translator.GetString("ButtonCancel"),
                    null,
                    buttons.Where(x => x != null).ToArray());

                // The choice is found by comparing it with the same translated strings, so cancel
                // or dismissal matches no branch.
                if (action == Localization.Translator.GetString("ButtonIdentify"))
                    ViewModel.IdentifyCommand.Execute(selectedDevice);
                else if (action == Localization.Translator.GetString("ButtonRemoveFromFavorite"))
                    ViewModel.RemoveFromFavoriteCommand.Execute(selectedDevice);
                else if (action == Localization.Translator.GetString("ButtonAddToFavorite"))
                    ViewModel.AddToFavoriteCommand.Execute(selectedDevice);
            }
        }

        private void DeviceListView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            // Only data records run their command; taps on other item types are ignored.
            if (e.ItemType == ItemType.Record)
            {
                var selectedDevice = e.ItemData as ControlDeviceItemViewModel;

                selectedDevice.ControlCommand.Execute(null);
            }
        }
    }
}
