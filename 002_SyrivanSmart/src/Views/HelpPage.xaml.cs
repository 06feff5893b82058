/*
 * Code-behind for a help page that lays out two accordion items, opens external web pages,
 * navigates to an about page and runs a demo busy pop-up. On first appearance the search item is
 * opened and given the expanding layout. After that, each accordion click handler gives the
 * clicked open item the remaining space and shrinks the other. The link buttons hand a fixed
 * address to the system launcher and swallow any failure, and the about button is guarded so
 * repeated taps push one page at a time.
 */
using Syrivan.Smart.Common;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.Localization;
using Syrivan.Smart.Services;
using Syrivan.Smart.ViewModels;
using System;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Syrivan.Smart.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HelpPage : ContentPage
    {
        /// <summary>
        /// Set after the first OnAppearing so the initial accordion layout is applied once; later
        /// appearances, such as returning from AboutPage, keep whatever layout the user left.
        /// </summary>
        private bool isInitialized;

        private readonly SingleTapEnforcer aboutSingleTap = new SingleTapEnforcer();

        public HelpPage()
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            if (!isInitialized)
            {
                SearchItemView.VerticalOptions = LayoutOptions.FillAndExpand;
                MenuItemView.VerticalOptions = LayoutOptions.Fill;
                SearchItemView.IsOpen = true;
                isInitialized = true;
            }
        }

        private async void ButtonSmartLucoPortal_Clicked(object sender, EventArgs e)
        {
            // Any exception from the launcher is caught and ignored, so a failed launch leaves the
            // page as it was without showing an error.
            try
            {
                await Xamarin.Essentials.Launcher.OpenAsync(new Uri("https://www.portal.example"));
            }
            catch (Exception)
            {
                
            }
        }

        private async void ButtonKnowledgeBase_Clicked(object sender, EventArgs e)
        {
            try
            {
                await Xamarin.Essentials.Launcher.OpenAsync(new Uri("https://kb.portal.example"));
            }
            catch (Exception)
            {

            }
        }

        private async void ButtonSyrivanElectronics_Clicked(object sender, EventArgs e)
        {
            try
            {
                await Xamarin.Essentials.Launcher.OpenAsync(new Uri("https://www.manufacturer.example"));
            }
            catch (Exception)
            {

            }
        }

        private async void ButtonAbout_Clicked(object sender, EventArgs e)
        {
            // A tap that arrives while an earlier push is still pending is dropped, because Leave
            // runs only after PushAsync completes.
            if (!aboutSingleTap.TryEnter())
            {
                return;
            }

            await Navigation.PushAsync(new AboutPage());

            aboutSingleTap.Leave();
        }

        private async void ButtonTest_Clicked(object sender, EventArgs e)
        {
            // The token source goes to the pop-up's view model; cancelling it ends the 10-second
            // delay early with a TaskCanceledException, which is swallowed.
            var cts = new CancellationTokenSource();
            await BusyPopupHelper.ShowAsync(new BusyPopupViewModel("This is a test busy pop-up with abort function ...", cts), true);

            try
            {
                await Task.Delay(10000, cts.Token);
            }
            catch (TaskCanceledException)
            {

            }
            finally
            {
                // The pop-up is hidden whether the delay finished or was cancelled, and the Done
                // alert follows in both cases.
                await BusyPopupHelper.HideAsync(true);
            }

            await AlertService.DisplayOkAsync("Done", "Done");
        }

        private void SearchItemView_OnClick(object sender, Xamarin.CustomControls.AccordionItemClickEventArgs e)
        {
            // If the clicked item reports open, it takes the expanding space and the other item
            // falls back to Fill; if it reports closed, it is set open again, so this handler
            // never leaves the search item closed.
            if (SearchItemView.IsOpen)
            {
                SearchItemView.VerticalOptions = LayoutOptions.FillAndExpand;
                MenuItemView.VerticalOptions = LayoutOptions.Fill;
            }
            else
            {
                SearchItemView.IsOpen = true;
            }
        }

        private void MenuItemView_OnClick(object sender, Xamarin.CustomControls.AccordionItemClickEventArgs e)
        {
            // Same logic as the search handler, with the two items' roles swapped.
            if (MenuItemView.IsOpen)
            {
                MenuItemView.VerticalOptions = LayoutOptions.FillAndExpand;
                SearchItemView.VerticalOptions = LayoutOptions.Fill;
            }
            else
            {
                MenuItemView.IsOpen = true;
            }
        }
    }
}
