/*
 * Code-behind for a zone list page. It forwards page lifecycle events to the view model and uses
 * toolbar taps to push the add or import page. Tapping a list record runs the view model's select
 * command, and a left swipe opens a localized action sheet whose chosen text routes to a command
 * or a new page. Pull-to-refresh asks the view model to refresh signal strength. The view model is
 * read from BindingContext on every use, so BindingContext must hold a ZoneListViewModel before
 * the page appears.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Syncfusion.ListView.XForms;
using Syrivan.Smart.ViewModels;
using Syrivan.Smart.Common;

namespace Syrivan.Smart.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ZoneListPage : ContentPage
    {
        /// <summary>
        /// A cast, not a stored field: if BindingContext is absent or another type this yields null
        /// and the handlers below throw on their first view model call.
        /// </summary>
        public ZoneListViewModel ViewModel { get { return this.BindingContext as ZoneListViewModel; } }
        /// <summary>
        /// Add and import each have their own enforcer, so a pending add push does not block an
        /// import tap, and the reverse.
        /// </summary>
        private SingleTapEnforcer addSingleTap = new SingleTapEnforcer();
        private SingleTapEnforcer importSingleTap = new SingleTapEnforcer();

        public ZoneListPage()
        {
            InitializeComponent();
        }

        protected async override void OnAppearing()
        {
            base.OnAppearing();
            // The async void override lets the view model's load run after the base appearing
            // logic without blocking the caller.
            await ViewModel.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            ViewModel.OnDisappearing();
            base.OnDisappearing();
        }

        async void TbAdd_Clicked(object sender, EventArgs e)
        {
            // When TryEnter returns false the tap is dropped, and no page is pushed.
            if (!addSingleTap.TryEnter()) { return; }
            await Navigation.PushAsync(new ZoneAddPage());
            addSingleTap.Leave();
        }

        async void TbImport_Clicked(object sender, EventArgs e)
        {
            if (!importSingleTap.TryEnter()) { return; }
            try
            {
                // Only Android checks camera permission here; other platforms go straight to the
                // import page.
                if (Device.RuntimePlatform == Device.Android)
                {
                    var permissions = Plugin.Permissions.CrossPermissions.Current;
                    var cameraPermission = await permissions.CheckPermissionStatusAsync(Plugin.Permissions.Abstractions.Permission.Camera);
                    if (cameraPermission != Plugin.Permissions.Abstractions.PermissionStatus.Granted)
                    {
                        var request = await permissions.RequestPermissionsAsync(new[] { Plugin.Permissions.Abstractions.Permission.Camera });
                        // Only the camera was requested, so the first entry of the result is its
                        // status. On refusal the guard is released and the page stays put.
                        if (request.First().Value != Plugin.Permissions.Abstractions.PermissionStatus.Granted)
                        {
                            importSingleTap.Leave();
                            return;
                        }
                    }
                }
            }
            catch { }
            // Reached after a grant, on non-Android platforms, or when the permission calls threw,
            // since the empty catch swallows the exception.
            await Navigation.PushAsync(new ZoneImportPage());
            importSingleTap.Leave();
        }

        void ZoneListView_ItemTapped(object sender, Syncfusion.ListView.XForms.ItemTappedEventArgs e)
        {
            // Only data records trigger selection; other list item types are ignored.
            if (e.ItemType != ItemType.Record) { return; }
            ZoneListItemViewModel zone = e.ItemData as ZoneListItemViewModel;
            ViewModel.ZoneSelectCommand.Execute(zone);
        }

        async void ZoneListView_SwipeEnded(object sender, Syncfusion.ListView.XForms.SwipeEndedEventArgs e)
        {
            // Setting the offset to zero snaps the swiped row back closed before the sheet shows.
            e.SwipeOffset = 0;
            if (e.SwipeDirection == Syncfusion.ListView.XForms.SwipeDirection.Left)
            {
                ZoneListItemViewModel zone = e.ItemData as ZoneListItemViewModel;

                // The sheet returns the chosen button's text, so each branch below compares it
                // with the same translated string. Cancel matches no branch and does nothing.
                string action = await DisplayActionSheet(Localization.Translator.GetString("ActionTitleZoneAction"), Localization.Translator.GetString("ButtonCancel"), null,
                    Localization.Translator.GetString("ButtonInformation"),
                    Localization.Translator.GetString("ButtonEdit"),
                    Localization.Translator.GetString("ButtonExport"),
                    Localization.Translator.GetString("ButtonDelete")); ;
                if (action == Localization.Translator.GetString("ButtonManualConnect"))
                {
                    await DisplayAlert("Not Implemented", "This feature is not available yet.", "OK");
                }
                else if (action == Localization.Translator.GetString("ButtonInformation"))
                {
                    ViewModel.ZoneInformationCommand.Execute(zone);
                }
                else if (action == Localization.Translator.GetString("ButtonEdit"))
                {
                    var page = new ZoneEditPage();
                    // The zone's database model is set on the new page's view model before the
                    // push, so that page opens with this zone's data.
                    page.ViewModel.DbModel = zone.DbModel;
                    await this.Navigation.PushAsync(page);
                }
                else if (action == Localization.Translator.GetString("ButtonExport"))
                {
                    var page = new ZoneExportPage();
                    page.ViewModel.DbModel = zone.DbModel;
                    await this.Navigation.PushAsync(page);
                }
                else if (action == Localization.Translator.GetString("ButtonDelete"))
                {
                    this.ViewModel.ZoneDeleteCommand.Execute(zone);
                }
            }
        }

        private async void PullToRefresh_Refreshing(object sender, EventArgs e)
        {
            try
            {
                await ViewModel.RefreshSignalStrength();
            }
            catch { }
            finally
            {
                // Inside finally, the refresh spinner stops even when the refresh throws.
                PullToRefresh.IsRefreshing = false;
            }
        }
    }
}
