/*
 * Tests for the Help page: a keyword search and opening external links. OpenHelpAsync taps the
 * Help menu and returns the page together with the search view model, which it takes from the
 * page's single HelpSearchView. Opened links are checked through Launcher.OpenedUris instead of a
 * real browser.
 */
using System.Linq;
using System.Threading.Tasks;
using Plugin.BLE.Simulation;
using Syrivan.Smart.ViewModels;
using Syrivan.Smart.Views;
using Xamarin.Forms;
using Xunit;

namespace Syrivan.Tests.Jobs
{
    public class HelpTests
    {
        private static async Task<(HelpPage Page, HelpSearchViewModel Search)> OpenHelpAsync(AppSession app)
        {
            await app.TapAsync(app.Host.App.MainPage, "MenuHelp_Tapped");
            var page = (HelpPage)await app.CurrentPageAsync();
            return (page, await app.RunAsync(() => (HelpSearchViewModel)AppSession.Descendants<HelpSearchView>(page).Single().BindingContext));
        }

        [Fact]
        public async Task SearchListsTheArticlesThatHoldTheTermAndNoneForATermNobodyHas()
        {
            // The search test starts a cloud server process for the duration of the test; the link
            // test needs none.
            using var cloud = await CloudServerProcess.StartAsync();
            await using var app = await AppSession.StartAsync(new SimulatedDeviceSpec[0]);
            var (page, search) = await OpenHelpAsync(app);
            Assert.True(await app.RunAsync(() => search.IsSearchKeywordEmpty));

            await app.RunAsync(() => search.SearchKeyword = "firmware");
            await app.WaitUntilAsync(() => search.IsResultFound);
            Assert.Equal(new[] { "Upgrading the firmware" }, await app.RunAsync(() => search.SearchResults.Select(result => result.Title).ToArray()));

            // Tapping the first result opens a URI whose path is /help/102.
            await app.RunAsync(() => search.TapCommand.Execute(search.SearchResults[0]));
            await app.WaitUntilAsync(() => Xamarin.Essentials.Launcher.OpenedUris.Any(uri => uri.AbsolutePath == "/help/102"));

            await app.RunAsync(() => search.SearchKeyword = "photosynthesis");
            // A term found in no article must end in IsResultNotFound.
            await app.WaitUntilAsync(() => search.IsResultNotFound);
        }

        [Fact]
        public async Task LinksOpenInTheBrowser()
        {
            await using var app = await AppSession.StartAsync(new SimulatedDeviceSpec[0]);
            var (page, _) = await OpenHelpAsync(app);

            await app.TapAsync(page, "ButtonKnowledgeBase_Clicked");

            // Checks the most recently opened URI; ?. keeps the wait going while no URI has been
            // opened yet.
            await app.WaitUntilAsync(() => Xamarin.Essentials.Launcher.OpenedUris.LastOrDefault()?.Host == "kb.portal.example");
        }
    }
}
