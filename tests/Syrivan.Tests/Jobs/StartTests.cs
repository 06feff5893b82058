/*
 * Tests the app's start: the first page on a new database and what carries over a restart.
 * RestartAsync returns a new session over the same app data, and assertions run against that new
 * session. Saved properties, the active zone, the language and the options, and the debug log are
 * each checked after a restart.
 */
using System.Linq;
using System.Threading.Tasks;
using Plugin.BLE.Simulation;
using Syrivan.Smart.Services;
using Syrivan.Smart.ViewModels;
using Syrivan.Smart.Views;
using Syrivan.Zdb.Models;
using Xamarin.Forms;
using Xunit;

namespace Syrivan.Tests.Jobs
{
    public class StartTests
    {
        /// <summary>
        /// A single lamp at mesh address 1; LampRow is the matching database row.
        /// </summary>
        public static readonly SimulatedDeviceSpec Lamp = new SimulatedDeviceSpec { DeviceId = 0x00200001, Kind = "Lamp", MeshName = "Home Mesh", MeshPassword = "homepw", MeshAddress = 1 };

        public static ZdbDevice LampRow() => new ZdbDevice { DeviceId = Lamp.DeviceId, Name = "Lamp", Icon = "Lamp", MeshAddress = 1, ProfileId = 0x1000 };

        [Fact]
        public async Task NewDatabaseStartsOnTheZoneList()
        {
            // With no devices and no zones, the first page shown is the zone list.
            await using var app = await AppSession.StartAsync(new SimulatedDeviceSpec[0]);

            Assert.IsType<ZoneListPage>(await app.CurrentPageAsync());
            Assert.Empty(await app.RunAsync(() => app.Host.App.DbContext.Zones.ToList()));
        }

        [Fact]
        public async Task ActiveZoneWithDevicesOpensControlAfterARestart()
        {
            var app = await AppSession.StartAsync(new[] { Lamp });
            await app.AddZoneAsync("Home Mesh", "homepw", LampRow());
            // Saves the app properties before the restart.
            await app.RunAsync(() => app.Host.App.SavePropertiesAsync());

            await using var restarted = await app.RestartAsync();

            Assert.IsType<ControlPage>(await restarted.CurrentPageAsync());
            // After the restart the app opens Control and reports "Home Mesh" as the active zone.
            Assert.Equal("Home Mesh", await restarted.RunAsync(() => ((MainViewModel)restarted.Host.App.MainPage.BindingContext).ActiveZone));
        }

        [Fact]
        public async Task LanguageAndOptionChosenInSettingsSurviveARestart()
        {
            var app = await AppSession.StartAsync(new SimulatedDeviceSpec[0]);
            await app.TapAsync(app.Host.App.MainPage, "MenuSettings_Tapped");
            await app.WaitUntilAsync(() => ((NavigationPage)((MainPage)app.Host.App.MainPage).Detail).CurrentPage is SettingsPage);
            var settings = (SettingsPage)await app.CurrentPageAsync();

            await app.RunAsync(() => settings.FindByName<Syncfusion.SfPicker.XForms.SfPicker>("languagePicker").SelectedItem = "Deutsch");
            // The tap is started without awaiting it, because it raises an alert that must be
            // answered before the tap finishes.
            var select = app.TapAsync(settings, "LanguagePickerSelectButton_Clicked");
            await app.AnswerAlertAsync(true);
            await select;
            await app.RunAsync(() => settings.ViewModel.IsAdvancedMode = true);
            await app.RunAsync(() => settings.Navigation.PopAsync());

            await using var restarted = await app.RestartAsync();

            Assert.Equal("Deutsch", await restarted.RunAsync(() => SettingsStorageService.Language));
            Assert.True(await restarted.RunAsync(() => SettingsStorageService.IsAdvancedMode));
        }

        [Fact]
        public async Task DebugPageListsTheMeshServiceLogAfterAConnectionAttempt()
        {
            var app = await AppSession.StartAsync(new[] { Lamp });
            // Logging and debug are enabled and saved, and the app is restarted with those
            // settings before any connection is tried.
            await app.RunAsync(() => { SettingsStorageService.IsLoggingEnabled = true; SettingsStorageService.IsDebugEnabled = true; return app.Host.App.SavePropertiesAsync(); });
            await using var restarted = await app.RestartAsync();
            var zone = await restarted.AddZoneAsync("Home Mesh", "homepw", LampRow());

            // EnsureConnected, with 5000 passed to it, must return a non-null result.
            Assert.NotNull(await restarted.RunAsync(async () => { await restarted.Host.App.MeshService.SetPersistentZone(zone); return await restarted.Host.App.MeshService.EnsureConnected(5000); }));
            await restarted.TapAsync(restarted.Host.App.MainPage, "MenuDebug_Tapped");
            var debug = (DebugPage)await restarted.CurrentPageAsync();

            var records = await restarted.RunAsync(() => debug.FindByName<ListView>("LogListView").ItemsSource.Cast<LogRecord>().ToList());
            // At least one log record shown on the debug page mentions "Connecting".
            Assert.Contains(records, record => record.Message.Contains("Connecting"));
        }
    }
}
