/*
 * Replaces the detail page of a master-detail shell through MessagingCenter: Subscribe registers
 * the shell as the listener, and SetDetailPage broadcasts a NavigationTarget that the listener
 * turns into a new NavigationPage. Subscribe has to run before any SetDetailPage call, or the
 * message has no receiver and nothing changes.
 */
using System;
using Xamarin.Forms;
using Syrivan.Smart.Views;

namespace Syrivan.Smart.Services
{
    public static class NavigationService
    {
        const string SetDetailPageMessageName = "SetDetailPage";

        public static void Subscribe(MasterDetailPage masterPage)
        {
            // The sender filter of Application.Current matches the sender SetDetailPage uses, so
            // messages from other senders are ignored.
            MessagingCenter.Subscribe<Application, NavigationTarget>(masterPage, SetDetailPageMessageName, (sender, target) =>
            {
                // Each case builds a fresh page, dropping the previous detail stack; any target
                // not listed leaves the detail unchanged.
                switch (target)
                {
                    case NavigationTarget.ZonePage:
                        masterPage.Detail = new NavigationPage(new ZoneListPage());
                        break;
                    case NavigationTarget.ControlPage:
                        masterPage.Detail = new NavigationPage(new ControlPage());
                        break;
                    case NavigationTarget.ManagePage:
                        masterPage.Detail = new NavigationPage(new ManagePage());
                        break;
                }
            }, Application.Current);
        }

        public static void SetDetailPage(NavigationTarget page)
        {
            MessagingCenter.Send<Application, NavigationTarget>(Application.Current, SetDetailPageMessageName, page);
        }
    }
}
