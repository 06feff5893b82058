/*
 * Shows a tabbed control screen, switches the mesh service's global receiver with the page's
 * visibility, and picks a starting tab on the first appearance only. Each time the page appears,
 * it sets the active zone as the persistent zone before turning the receiver on. When the page
 * disappears, the receiver is turned off. The device locator popup is guarded by a single-tap
 * enforcer.
 */
using System;
using System.Linq;
using Syrivan.Smart.Common;
using Syrivan.Smart.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;
using Xamarin.Forms.Xaml;

namespace Syrivan.Smart.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ControlPage : Xamarin.Forms.TabbedPage
    {
        /// <summary>
        /// Keeps tab selection to the first appearance, so returning to the page leaves the user's
        /// chosen tab in place.
        /// </summary>
        bool isInitialized = false;

        public ControlViewModel ViewModel => BindingContext as ControlViewModel;
        Services.MeshService MeshService => App.GetMeshService();
        Zdb.Models.ZdbZone ActiveZone => App.GetActiveZone();
        readonly SingleTapEnforcer deviceLocatorSingleTap = new SingleTapEnforcer();

        public ControlPage()
        {
            InitializeComponent();
            // On Android, tabs then change only by tapping the tab bar or from code.
            On<Xamarin.Forms.PlatformConfiguration.Android>().SetIsSwipePagingEnabled(false);
        }

        // Event handlers when Control Page opens
        protected override async void OnAppearing()
        {
            await MeshService.SetPersistentZone(ActiveZone);
            MeshService.GlobalReceiverEnabled = true;

            if (!isInitialized)
            {
                // Starts on the first tab when any device or group is a favorite; otherwise the
                // second if the zone has groups, else the third.
                CurrentPage = Children[0];

                // Change tab
                if (ActiveZone.Devices.Where(d => d.IsFavorite).Count() == 0)
                {
                    if (ActiveZone.Groups.Where(g => g.IsFavorite).Count() == 0)
                    {
                        if (ActiveZone.Groups.Count() > 0)
                        {
                            CurrentPage = Children[1];
                        }
                        else
                        {
                            CurrentPage = Children[2];
                        }
                    }
                }

                isInitialized = true;
            }
        }

        // Event handlers when Control Page exits
        protected override void OnDisappearing()
        {
            MeshService.GlobalReceiverEnabled = false;
        }

        // Event handlers when tbDeviceLocator tapped
        async void TbDeviceLocator_Clicked(object sender, EventArgs e)
        {
            if (!deviceLocatorSingleTap.TryEnter())
            {
                return;
            }

            await Helpers.DeviceLocatorPopupHelper.ShowAsync(new DeviceLocatorPopupViewModel(), true);

            // Released only after the popup task completes, so the guard covers the whole popup.
            deviceLocatorSingleTap.Leave();
        }
    }
}
