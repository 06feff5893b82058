using System.Linq;
using System.Threading.Tasks;
using Plugin.BLE.Simulation;
using Syrivan.Smart.ViewModels;
using Syrivan.Smart.Views;
using Syrivan.Zdb.Models;
using Xamarin.Forms;
using Xunit;

namespace Syrivan.Tests.Jobs
{
    [Collection("SimulatedMeshRadio")]
    public class TroubleshootTests
    {
        private static SimulatedDeviceSpec Lamp(uint deviceId, ushort meshAddress) =>
            new SimulatedDeviceSpec { DeviceId = deviceId, Kind = "Lamp", MeshName = "Fix Mesh", MeshPassword = "fixpw", MeshAddress = meshAddress };

        private static ZdbDevice LampRow(uint deviceId, ushort meshAddress) =>
            new ZdbDevice { DeviceId = deviceId, Name = $"Lamp {meshAddress}", Icon = "Lamp", MeshAddress = meshAddress, ProfileId = 0x1000 };

        private static async Task<ManageTroubleshootPage> OpenTroubleshootAsync(AppSession app)
        {
            await app.TapAsync(app.Host.App.MainPage, "MenuManage_Tapped");
            var manage = await app.CurrentPageAsync();
            await app.TapAsync(manage, "MenuTroubleshoot_Tapped");
            await app.WaitUntilAsync(() => manage.Navigation.NavigationStack.Last() is ManageTroubleshootPage);
            return (ManageTroubleshootPage)await app.CurrentPageAsync();
        }

        [Fact]
        public async Task RebootAllReachesEveryDeviceOfTheZone()
        {
            await using var app = await AppSession.StartAsync(new[] { Lamp(0x00400001, 1), Lamp(0x00400002, 2), Lamp(0x00400003, 3) });
            await app.AddZoneAsync("Fix Mesh", "fixpw", LampRow(0x00400001, 1), LampRow(0x00400002, 2), LampRow(0x00400003, 3));
            var page = await OpenTroubleshootAsync(app);

            await app.RunAsync(() => { page.ViewModel.TroubleshootItems[0].TapCommand.Execute(null); return Task.CompletedTask; });
            await app.AnswerAlertAsync(true);

            await app.WaitUntilAsync(() => SimulatedMeshRadio.Nodes.All(x => !x.IsOnline));
        }

        [Fact]
        public async Task DevicesOnTheMeshButMissingOrMovedInTheDatabaseAreRecovered()
        {
            // 0x00400012 answers at 2 and is missing; 0x00400013 answers at 3 but is stored at 9.
            await using var app = await AppSession.StartAsync(new[] { Lamp(0x00400011, 1), Lamp(0x00400012, 2), Lamp(0x00400013, 3) });
            await app.AddZoneAsync("Fix Mesh", "fixpw", LampRow(0x00400011, 1), LampRow(0x00400013, 9));
            var page = await OpenTroubleshootAsync(app);

            await app.RunAsync(() => { page.ViewModel.TroubleshootItems[1].TapCommand.Execute(null); return Task.CompletedTask; });
            Assert.Equal("2 orphaned device(s) discovered.", await app.AnswerAlertAsync(true));
            var recovery = (ManageTroubleshootOrphanedDeviceRecoveryPage)await app.CurrentPageAsync();
            var list = recovery.FindByName<Syncfusion.ListView.XForms.SfListView>("DeviceListView");
            Assert.Equal(new ushort[] { 2, 3 }, await app.RunAsync(() => recovery.ViewModel.Devices.Select(x => x.MeshAddress).ToArray()));

            await app.RunAsync(() => { foreach (var item in recovery.ViewModel.Devices) list.PlayTap(item); return Task.CompletedTask; });
            await app.TapAsync(recovery, "ButtonRecoverOrphanedDevices_Clicked");
            Assert.Equal("The orphaned devices have been recovered.", await app.AnswerAlertAsync(true));

            var devices = await app.RunAsync(() => app.Host.App.ActiveZone.Devices.OrderBy(x => x.DeviceId).ToList());
            Assert.Equal(new uint[] { 0x00400011, 0x00400012, 0x00400013 }, devices.Select(x => x.DeviceId));
            Assert.Equal(new ushort[] { 1, 2, 3 }, devices.Select(x => x.MeshAddress));
            Assert.Equal(0x1000, devices[1].ProfileId);
            await app.WaitUntilAsync(() => page.Navigation.NavigationStack.Last() == page);
        }
    }
}
