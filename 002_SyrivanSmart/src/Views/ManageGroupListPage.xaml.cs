/*
 * Shows the group list and sends the user from a row to that group's pages or commands.
 * OnAppearing passes to the view model, which is taken from the BindingContext. When the list's
 * ItemsSource is replaced, the changing handler saves the top scroll line. The changed handler
 * hides the list, waits until rows stop being added, then scrolls back to that line. Tap handlers
 * use SingleTapEnforcer guards so one navigation runs at a time. A right swipe opens an action
 * sheet whose choice runs a view model command or pushes a page given the group's DbModel.
 */
using Syrivan.Smart.Common;
using Syrivan.Smart.ViewModels;
using System;
using System.Linq;
using System.Threading.Tasks;
using Syncfusion.ListView.XForms;
using Syncfusion.ListView.XForms.Control.Helpers;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ItemTappedEventArgs = Syncfusion.ListView.XForms.ItemTappedEventArgs;
using SwipeEndedEventArgs = Syncfusion.ListView.XForms.SwipeEndedEventArgs;
using SwipeDirection = Syncfusion.ListView.XForms.SwipeDirection;

namespace Syrivan.Smart.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ManageGroupListPage : ContentPage
    {
        /// <summary>
        /// Written by OnItemsSourceChanging and read by OnItemsSourceChanged, so the pair carries
        /// the scroll position across a source swap.
        /// </summary>
        int listViewScrollLineIndex = 0;
        /// <summary>
        /// Yields null when the BindingContext is not a ManageGroupListViewModel.
        /// </summary>
        public ManageGroupListViewModel ViewModel => BindingContext as ManageGroupListViewModel;

        private SingleTapEnforcer addSingleTap = new SingleTapEnforcer();

        public ManageGroupListPage()
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            ViewModel.OnAppearing();
        }

        private void OnItemsSourceChanging(object sender, EventArgs e)
        {
            // Read before the new items arrive, while the visual container still reflects the old
            // list.
            listViewScrollLineIndex = SfListViewHelper.GetVisualContainer(GroupListView).ScrollRows.ScrollLineIndex;
        }

        private async void OnItemsSourceChanged(object sender, EventArgs e)
        {
            // Each DescendantAdded event resets this timestamp, so the loop below waits until 250
            // ms pass with no new child views. For example, children added at 0, 100 and 200 ms
            // end the wait at about 450 ms.
            var lastDescendantAdded = DateTime.Now;
            EventHandler<ElementEventArgs> handler = (_sender, _e) => { lastDescendantAdded = DateTime.Now; };
            try
            {
                GroupListView.IsVisible = false;
                GroupListView.DescendantAdded += handler;

                // Task.Yield hands control back to the UI thread on each pass, so layout can go on
                // adding rows while this handler waits.
                while ((DateTime.Now - lastDescendantAdded).TotalMilliseconds < 250)
                    await Task.Yield();

                // Runs only after the rows have settled, so the saved line index points into a
                // fully built list.
                GroupListView.LayoutManager.ScrollToRowIndex(listViewScrollLineIndex, true);
            }
            finally
            {
                // The finally block detaches the handler and shows the list again even if the wait
                // or the scroll throws, so the list is not left hidden.
                GroupListView.DescendantAdded -= handler;
                GroupListView.IsVisible = true;
            }
        }

        private async void TbAdd_Clicked(object sender, EventArgs e)
        {
            // When TryEnter returns false, the tap is dropped and no second page is pushed.
            if (!addSingleTap.TryEnter())
                return;

            await Navigation.PushAsync(new ManageGroupAddPage());

            addSingleTap.Leave();
        }

        private SingleTapEnforcer groupListItemSingleTap = new SingleTapEnforcer();

        private async void GroupListView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            if (!groupListItemSingleTap.TryEnter())
                return;

            // Non-record items, such as headers, release the guard before returning; otherwise
            // later taps would stay blocked.
            if (e.ItemType != ItemType.Record)
            {
                groupListItemSingleTap.Leave();
                return;
            }

            ManageGroupListItemViewModel data = e.ItemData as ManageGroupListItemViewModel;

            ManageGroupDeviceListPage page = new ManageGroupDeviceListPage();
            // The device list page gets the tapped group's DbModel before it is pushed.
            page.ViewModel.DbModel = data.DbModel;
            await Navigation.PushAsync(page);

            groupListItemSingleTap.Leave();
        }

        private async void GroupListView_SwipeEnded(object sender, SwipeEndedEventArgs e)
        {
            // Setting the offset to zero makes the swiped row snap back whether or not an action
            // is chosen.
            e.SwipeOffset = 0;

            if (e.SwipeDirection == SwipeDirection.Right)
            {

                ManageGroupListItemViewModel group = e.ItemData as ManageGroupListItemViewModel;

                // Null entries are filtered out, so Configure appears only for configuration
                // groups. The result is matched by its translated text. Cancel or dismissal
                // matches no branch below, so nothing runs.
                string select = await DisplayActionSheet(Localization.Translator.GetString("ActionTitleGroupAction"),
                                                         Localization.Translator.GetString("ButtonCancel"),
                                                         null,
                                                         new[]
                                                         {
                                                             Localization.Translator.GetString("ButtonIdentify"),
                                                             Localization.Translator.GetString("ButtonInformation"),
                                                             Localization.Translator.GetString("ButtonDevices"),
                                                             group.DbModel.IsConfigurationGroup ? Localization.Translator.GetString("ButtonConfigure") : null,
                                                             Localization.Translator.GetString("ButtonEdit"),
                                                             Localization.Translator.GetString("ButtonDelete"),
                                                             Localization.Translator.GetString("ButtonReboot"),
                                                         }.Where(x => x != null).ToArray());

                if (select == Localization.Translator.GetString("ButtonIdentify"))
                {
                    ViewModel.GroupIdentifyCommand.Execute(group);
                }
                else if (select == Localization.Translator.GetString("ButtonInformation"))
                {
                    ViewModel.GroupInformationCommand.Execute(group);
                }
                else if (select == Localization.Translator.GetString("ButtonConfigure"))
                {
                    ManageGroupConfigurePage page = new ManageGroupConfigurePage();
                    page.ViewModel.DbModel = group.DbModel;
                    await Navigation.PushAsync(page);
                }
                else if (select == Localization.Translator.GetString("ButtonDevices"))
                {
                    ManageGroupDeviceListPage page = new ManageGroupDeviceListPage();
                    page.ViewModel.DbModel = group.DbModel;
                    await Navigation.PushAsync(page);
                }
                else if (select == Localization.Translator.GetString("ButtonEdit"))
                {
                    ManageGroupEditPage page = new ManageGroupEditPage();
                    page.ViewModel.DbModel = group.DbModel;
                    await Navigation.PushAsync(page);
                }
                else if (select == Localization.Translator.GetString("ButtonDelete"))
                {
                    // Delete and reboot go through view model commands, with the selected group as
                    // the command parameter.
                    ViewModel.GroupDeleteCommand.Execute(group);
                }
                else if (select == Localization.Translator.GetString("ButtonReboot"))
                {
                    ViewModel.GroupRebootCommand.Execute(group);
                }
            }
        }
    }
}
