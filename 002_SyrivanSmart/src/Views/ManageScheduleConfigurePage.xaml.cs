/*
 * Code-behind for a schedule configuration page that passes toolbar clicks, swipe actions and item
 * taps to commands on the bound view model. It also turns off the main page's gestures while the
 * page is shown, and keeps the list's scroll position when its items source is replaced. The
 * scroll restore needs ItemsSourceChanging to fire before ItemsSourceChanged, because the first
 * handler records the line index that the second scrolls back to.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Syncfusion.ListView.XForms.Control.Helpers;

using Syrivan.Smart.Localization;
using Syrivan.Smart.ViewModels;

using SettingsStorageService = Syrivan.Smart.Services.SettingsStorageService;

namespace Syrivan.Smart.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ManageScheduleConfigurePage : ContentPage
    {
        private bool IsAdvancedMode
        {
            get
            {
                return SettingsStorageService.IsAdvancedMode;
            }
        }

        public ManageScheduleConfigurePage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Gets view model for this page.
        /// </summary>
        public ManageScheduleConfigureViewModel ViewModel
        {
            get
            {
                // The `as` cast gives null when BindingContext is unset or of another type, so
                // every handler below that uses ViewModel needs the view model bound before it
                // runs.
                return (BindingContext as ManageScheduleConfigureViewModel);
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Main-page gestures stay off while this page is visible and are turned back on in
            // OnDisappearing.
            App.GetMainPage().IsGestureEnabled = false;
            ViewModel.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            App.GetMainPage().IsGestureEnabled = true;
            base.OnDisappearing();
        }

        private void OnCloseRequested(object sender, EventArgs e)
        {
            Navigation.PopAsync();
        }

        /// <summary>
        /// Set in OnItemsSourceChanging before the source is swapped, then read by
        /// OnItemsSourceChanged to scroll back to the same row.
        /// </summary>
        private int listViewScrollLineIndex;
        private void OnItemsSourceChanging(object sender, EventArgs e)
        {
            listViewScrollLineIndex = SfListViewHelper.GetVisualContainer(ConfigurationListView).ScrollRows.ScrollLineIndex;
        }

        private async void OnItemsSourceChanged(object sender, EventArgs e)
        {
            // Each DescendantAdded event resets this timestamp, so the loop below waits until 250
            // ms pass with no new child; additions at 0, 100 and 200 ms make it end at about 450
            // ms.
            DateTime lastDescendantAdded = DateTime.Now;

            void Handler(object _sender, ElementEventArgs _e)
            {
                lastDescendantAdded = DateTime.Now;
            }

            try
            {
                // NOTE: [workaround] prevent re-arrange child elements when scroll to index
                ConfigurationListView.IsVisible = false;
                ConfigurationListView.DescendantAdded += Handler;

                while ((DateTime.Now - lastDescendantAdded).TotalMilliseconds < 250)
                {
                    // Yielding lets the UI thread keep adding children while the method polls.
                    await Task.Yield();
                }

                ConfigurationListView.LayoutManager.ScrollToRowIndex(listViewScrollLineIndex, animate: true);
            }
            finally
            {
                // Running in finally means the handler is removed and the list is shown again even
                // if scrolling throws.
                ConfigurationListView.DescendantAdded -= Handler;

                ConfigurationListView.IsVisible = true;
            }
        }

        private void TbAdd_Clicked(object sender, EventArgs e)
        {
            ViewModel.AddCommand.Execute(null);
        }

        private void TbPreview_Clicked(object sender, EventArgs e)
        {
            ViewModel.PreviewCommand.Execute(null);
        }

        private void TbEnforce_Clicked(object sender, EventArgs e)
        {
            ViewModel.EnforceCommand.Execute(null);
        }

        private async void ConfigurationListView_SwipeEnded(object sender, Syncfusion.ListView.XForms.SwipeEndedEventArgs e)
        {
            // Resetting the offset makes the swiped item snap back before the action sheet opens.
            e.SwipeOffset = 0;

            var configuration = e.ItemData as ManageScheduleConfigureItemViewModel;
            var response = await DisplayActionSheet(Translator.GetString("ActionTitleConfigurationAction"),
                Translator.GetString("ButtonCancel"),
                null,
                Translator.GetString("ButtonIdentify"),
                Translator.GetString("ButtonEnforce"),
                Translator.GetString("ButtonRemove"));
            // The reply is compared with the localized button texts, so Cancel or dismissing the
            // sheet matches none of them and nothing runs.
            if (response == Translator.GetString("ButtonIdentify"))
            {
                ViewModel.ConfigurationIdentifyCommand.Execute(configuration);
            }
            else if (response == Translator.GetString("ButtonEnforce"))
            {
                ViewModel.ConfigurationEnforceCommand.Execute(configuration);
            }
            else if (response == Translator.GetString("ButtonRemove"))
            {
                ViewModel.ConfigurationRemoveCommand.Execute(configuration);
            }
        }

        private void ConfigurationListView_ItemTapped(object sender, Syncfusion.ListView.XForms.ItemTappedEventArgs e)
        {
            // Only data records set a configuration; taps on any other item type are ignored.
            if (e.ItemType == Syncfusion.ListView.XForms.ItemType.Record)
            {
                ViewModel.ConfigurationSetCommand.Execute(e.ItemData);
            }
        }
    }
}
