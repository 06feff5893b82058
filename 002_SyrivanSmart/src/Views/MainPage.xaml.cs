/*
 * Hosts the app's master-detail shell, choosing the first detail page from the active zone and
 * passing itself to the navigation and action-sheet services' Subscribe. Menu tap handlers share
 * one SingleTapEnforcer and return early when TryEnter fails. Most handlers replace Detail with a
 * fresh NavigationPage; settings is pushed onto the current detail stack instead.
 */
using System;
using System.Linq;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Syrivan.Smart.ViewModels;
using Syrivan.Smart.Controls;
using Syrivan.Smart.Common;
using Syrivan.Smart.Services;
using Syrivan.Zdb.Models;

namespace Syrivan.Smart.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class MainPage : AdvancedMasterDetailPage
	{
        public MainViewModel ViewModel => BindingContext as MainViewModel;

        /// <summary>
        /// Each menu handler that gets past TryEnter calls Leave at its end.
        /// </summary>
        SingleTapEnforcer menuSingleTap = new SingleTapEnforcer();

		public MainPage ()
		{
			InitializeComponent ();

            IsPresented = false;

            // Starting page: no active zone opens the zone list, a zone with at least one device
            // opens control, and an empty zone opens manage.
            ZdbZone zone = App.GetActiveZone();
            if (zone == null)
            {
                Detail = new NavigationPage(new ZoneListPage());
            }
            else if (zone.Devices.Count() > 0)
            {
                Detail = new NavigationPage(new ControlPage());
            }
            else
            {
                Detail = new NavigationPage(new ManagePage());
            }

            NavigationService.Subscribe(this);
            ActionSheetService.Subscribe(this);

        }

        private void MenuZone_Tapped(object sender, EventArgs e)
        {
            if(!menuSingleTap.TryEnter())
            {
                return;
            }

            // Hiding the menu before swapping Detail means the new page shows without the flyout
            // over it.
            IsPresented = false;
            Detail = new NavigationPage(new ZoneListPage());

            // Forces a collection right after the previous detail stack is dropped.
            System.GC.Collect();

            menuSingleTap.Leave();
        }

        private void MenuControl_Tapped(object sender, EventArgs e)
        {
            if (!menuSingleTap.TryEnter())
            {
                return;
            }

            // Control needs an active zone; without one the tap only releases the enforcer and the
            // current page stays.
            if (App.GetActiveZone() != null)
            {
                IsPresented = false;
                Detail = new NavigationPage(new ControlPage());

                System.GC.Collect();
            }

            menuSingleTap.Leave();
        }

        private void MenuManage_Tapped(object sender, EventArgs e)
        {
            if (!menuSingleTap.TryEnter())
            {
                return;
            }

            if (App.GetActiveZone() != null)
            {
                IsPresented = false;
                Detail = new NavigationPage(new ManagePage());

                System.GC.Collect();
            }

            menuSingleTap.Leave();
        }

        private void MenuDebug_Tapped(object sender, EventArgs e)
        {
            if (!menuSingleTap.TryEnter())
            {
                return;
            }

            IsPresented = false;
            Detail = new NavigationPage(new DebugPage());

            System.GC.Collect();

            menuSingleTap.Leave();
        }

        private async void MenuSettings_Tapped(object sender, EventArgs e)
        {
            if (!menuSingleTap.TryEnter())
            {
                return;
            }

            IsPresented = false;
            // Pushed rather than set as Detail, so back from settings returns to the page that was
            // showing; Leave runs only after the push completes.
            await Detail.Navigation.PushAsync(new SettingsPage());

            menuSingleTap.Leave();
        }

        private void MenuHelp_Tapped(object sender, EventArgs e)
        {
            if (!menuSingleTap.TryEnter())
            {
                return;
            }

            IsPresented = false;
            Detail = new NavigationPage(new HelpPage());

            System.GC.Collect();

            menuSingleTap.Leave();
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true marks the hardware back press as handled, so the default back
            // handling does not run.
            return true;
        }
    }


}
