/*
 * Hosts the device-adding list page and passes its lifecycle events and list gestures to the bound
 * view model. While the page is shown, gestures on the main page are turned off, and they are
 * turned back on when it leaves. Swiping an item runs the identify command, and the add button
 * passes the selected items to the add command.
 */
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Syrivan.Smart.ViewModels;

namespace Syrivan.Smart.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ManageDeviceAddDirectPage : ContentPage
    {
        /// <summary>
        /// The binding context must be this view-model type before the page appears; otherwise this
        /// is null and OnAppearing throws.
        /// </summary>
        public ManageDeviceAddDirectViewModel ViewModel => BindingContext as ManageDeviceAddDirectViewModel;

        public ManageDeviceAddDirectPage()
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
            ViewModel.OnDisappearing();
            App.GetMainPage().IsGestureEnabled = true;
            base.OnDisappearing();
        }

        private async void OnCloseRequested(object sender, System.EventArgs e)
        {
            await Navigation.PopAsync();
        }

        private void DeviceListView_SwipeEnded(object sender, Syncfusion.ListView.XForms.SwipeEndedEventArgs e)
        {
            // Setting the offset to zero snaps the row back, so a swipe only triggers identify and
            // leaves no swiped state.
            e.SwipeOffset = 0;

            var itemData = e.ItemData as ManageDeviceAddDirectListItemViewModel;
            ViewModel.DeviceIdentifyCommand.Execute(itemData);
        }

        private void ButtonAddDevices_Clicked(object sender, System.EventArgs e)
        {
            // The query is lazy, so the command enumerates the current selection, and any item of
            // another type becomes null.
            var devices = DeviceListView.SelectedItems.Select(x => x as ManageDeviceAddDirectListItemViewModel);
            ViewModel.AddDevicesCommand.Execute(devices);
        }
    }
}
