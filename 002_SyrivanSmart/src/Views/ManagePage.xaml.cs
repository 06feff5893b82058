/*
 * Code-behind for a Xamarin.Forms page that passes its appearing and disappearing events to the
 * bound view model and pushes a sub-page for each tapped menu item. All six tap handlers share one
 * enforcer: each returns early when TryEnter returns false, and calls Leave only after its push
 * has been awaited.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Syrivan.Smart.ViewModels;
using Syrivan.Smart.Common;

namespace Syrivan.Smart.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ManagePage : ContentPage
	{
        /// <summary>
        /// The as cast yields null when BindingContext is not a ManageViewModel, and both lifecycle
        /// overrides call through it without a check, so the context must be set before the page
        /// appears.
        /// </summary>
        public ManageViewModel ViewModel => BindingContext as ManageViewModel;
        private SingleTapEnforcer subMenuSingleTap = new SingleTapEnforcer();

        public ManagePage()
		{
			InitializeComponent();
		}

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // The view model's appearing work is awaited only after the base call has run.
            await ViewModel.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            // The view model is told first, before the base page handles disappearing.
            ViewModel.OnDisappearing();
            base.OnDisappearing();
        }

        async void MenuDevices_Tapped(object sender, EventArgs e)
        {
            if (!subMenuSingleTap.TryEnter()) return;

            // Leave runs only once this push finishes, so taps made during the transition hit the
            // early return above.
            await Navigation.PushAsync(new ManageDeviceListPage());

            subMenuSingleTap.Leave();
        }

        async void MenuGroups_Tapped(object sender, EventArgs e)
        {
            if (!subMenuSingleTap.TryEnter()) return;

            await Navigation.PushAsync(new ManageGroupListPage());

            subMenuSingleTap.Leave();
        }

        async void MenuScenes_Tapped(object sender, EventArgs e)
        {
            if (!subMenuSingleTap.TryEnter()) return;

            await Navigation.PushAsync(new ManageSceneListPage());

            subMenuSingleTap.Leave();
        }

        async void MenuFirmware_Tapped(object sender, EventArgs e)
        {
            if (!subMenuSingleTap.TryEnter()) return;

            await Navigation.PushAsync(new ManageFirmwareListPage());

            subMenuSingleTap.Leave();
        }

        async void MenuStatistics_Tapped(object sender, EventArgs e)
        {
            if (!subMenuSingleTap.TryEnter()) return;

            await Navigation.PushAsync(new ManageStatisticsListPage());

            subMenuSingleTap.Leave();
        }

        async void MenuTroubleshoot_Tapped(object sender, EventArgs e)
        {
            if (!subMenuSingleTap.TryEnter()) return;

            await Navigation.PushAsync(new ManageTroubleshootPage());

            subMenuSingleTap.Leave();
        }
    }
}
