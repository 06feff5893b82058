/*
 * Code-behind for a page listing scene configurations that forwards toolbar taps, item taps and
 * swipe-menu choices to commands on the view model held in BindingContext. While the page is
 * visible it turns off the main page's gesture, and turns it back on when the page disappears.
 * When the list's items source is replaced, it saves the scroll line first. After the change it
 * hides the list until no element has been added for 250 ms, then scrolls back to that line and
 * shows the list again.
 */
using Syrivan.Smart.Services;
using Syrivan.Smart.ViewModels;
using Syncfusion.ListView.XForms.Control.Helpers;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Syrivan.Smart.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ManageSceneConfigurePage : ContentPage
    {
        public ManageSceneConfigurePage()
        {
            InitializeComponent();
        }

        #region Shared properties

        private bool IsAdvancedMode { get => SettingsStorageService.IsAdvancedMode; }
        /// <summary>
        /// This is null when BindingContext is any other type, so every handler below depends on
        /// the binding context being set first.
        /// </summary>
        public ManageSceneConfigureViewModel ViewModel { get => BindingContext as ManageSceneConfigureViewModel; }

        /// <summary>
        /// Written by OnItemsSourceChanging and read by OnItemsSourceChanged; 0 means the top row.
        /// </summary>
        private int listViewScrollLineIndex = 0;

        #endregion
        #region Override methods

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // OnDisappearing sets this back to true, so the two overrides must stay paired.
            App.GetMainPage().IsGestureEnabled = false;

            ViewModel.OnAppearing();
        }
        protected override void OnDisappearing()
        {
            App.GetMainPage().IsGestureEnabled = true;

            base.OnDisappearing();
        }

        #endregion
        #region View events

        private void OnCloseRequested(object sender, EventArgs e) => Navigation.PopAsync();
        private void OnItemsSourceChanging(object sender, EventArgs e)
        {
            // Read before the source changes, so the position can be restored once the new rows
            // are in place.
            listViewScrollLineIndex = SfListViewHelper.GetVisualContainer(ConfigurationListView).ScrollRows.ScrollLineIndex;
        }
        private async void OnItemsSourceChanged(object sender, EventArgs e)
        {
            DateTime lastDescendantAdded = DateTime.Now;
            // Each element the list adds moves the timestamp forward, which restarts the 250 ms
            // quiet period.
            EventHandler<ElementEventArgs> onDescendantAdded = (_sender, _e) => lastDescendantAdded = DateTime.Now;

            try
            {
                // Hiding the list keeps the rebuild and the jump back to the saved row out of
                // sight.
                ConfigurationListView.IsVisible = false;
                ConfigurationListView.DescendantAdded += onDescendantAdded;
                // For example, with additions at 0, 100 and 180 ms, the loop exits at about 430
                // ms. Task.Yield lets the UI thread keep building rows in the meantime.
                while ((DateTime.Now - lastDescendantAdded).TotalMilliseconds < 250)
                {
                    await Task.Yield();
                }
                ConfigurationListView.LayoutManager.ScrollToRowIndex(listViewScrollLineIndex, true);
            }
            finally
            {
                // Detaching the handler and showing the list in finally means a failed scroll
                // never leaves the list hidden.
                ConfigurationListView.DescendantAdded -= onDescendantAdded;
                ConfigurationListView.IsVisible = true;
            }
        }

        private void TbAdd_Clicked(object sender, EventArgs e) => ViewModel.AddCommand.Execute(null);
        private void TbPreview_Clicked(object sender, EventArgs e) => ViewModel.PreviewCommand.Execute(null);
        private void TbEnforce_Clicked(object sender, EventArgs e) => ViewModel.EnforceCommand.Execute(null);

        private async void ConfigurationListView_SwipeEnded(object sender, Syncfusion.ListView.XForms.SwipeEndedEventArgs e)
        {
            // Resetting the offset snaps the swiped item back before the menu opens.
            e.SwipeOffset = 0;
            ManageSceneConfigureItemViewModel configuration = e.ItemData as ManageSceneConfigureItemViewModel;
            string action = await DisplayActionSheet(
                Localization.Translator.GetString("ActionTitleConfigurationAction"),
                Localization.Translator.GetString("ButtonCancel"),
                null,
                Localization.Translator.GetString("ButtonIdentify"),
                Localization.Translator.GetString("ButtonEnforce"),
                Localization.Translator.GetString("ButtonRemove"));
            // The choice is matched by its translated button text, so Cancel, or a result matching
            // no button, runs no command.
            if(action == Localization.Translator.GetString("ButtonIdentify"))
            {
                ViewModel.ConfigurationIdentifyCommand.Execute(configuration);
            }
            else if (action == Localization.Translator.GetString("ButtonEnforce"))
            {
                ViewModel.ConfigurationEnforceCommand.Execute(configuration);
            }
            else if (action == Localization.Translator.GetString("ButtonRemove"))
            {
                ViewModel.ConfigurationRemoveCommand.Execute(configuration);
            }
        }
        private void ConfigurationListView_ItemTapped(object sender, Syncfusion.ListView.XForms.ItemTappedEventArgs e)
        {
            // Only Record items run the command; other item types, such as headers, are ignored.
            if(e.ItemType == Syncfusion.ListView.XForms.ItemType.Record)
            {
                ViewModel.ConfigurationSetCommand.Execute(e.ItemData);
            }
        }

        #endregion
    }
}
