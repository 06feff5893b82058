using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Plugin.BLE.Simulation;
using Syrivan.Smart.Localization;
using Syrivan.Smart.Services;
using Syrivan.Smart.ViewModels;
using Syrivan.Smart.Views;
using Syrivan.Zdb.Models;
using Xamarin.Forms;
using Xunit;

namespace Syrivan.Tests.Jobs
{
    [Collection("SimulatedMeshRadio")]
    public class FirmwareTests : IAsyncLifetime
    {
        private CloudServerProcess cloud;

        // The cloud stand-in offers 1.01 and 1.02 for manufacturer 4d4b, product 175d, profile 1000 (a lamp).
        private const uint Version101 = 0x31302E31;
        private const uint Version102 = 0x32302E31;

        public async Task InitializeAsync() => cloud = await CloudServerProcess.StartAsync();

        public Task DisposeAsync()
        {
            cloud.Dispose();
            return Task.CompletedTask;
        }

        private static SimulatedDeviceSpec Node(ushort address, uint version) => new SimulatedDeviceSpec
        {
            DeviceId = 0x00300000u + address, Kind = "Lamp", MeshName = "Firm Mesh", MeshPassword = "firmpw", MeshAddress = address,
            ManufacturerId = 0x4D4B, ProductId = 0x175D, Version = version, Rssi = -50 - address
        };

        private static ZdbDevice Row(ushort address, uint version) => new ZdbDevice
        {
            DeviceId = 0x00300000u + address, Name = "Lamp " + address, Icon = "Lamp", MeshAddress = address,
            ManufacturerId = 0x4D4B, ProductId = 0x175D, ProfileId = 0x1000, FirmwareVersion = version
        };

        private static async Task<ManageFirmwareListPage> OpenFirmwareListAsync(AppSession app)
        {
            await app.TapAsync(app.Host.App.MainPage, "MenuManage_Tapped");
            await app.TapAsync(await app.CurrentPageAsync(), "MenuFirmware_Tapped");
            await app.WaitUntilAsync(() => app.ShownPage is ManageFirmwareListPage);
            var list = (ManageFirmwareListPage)await app.CurrentPageAsync();
            await app.WaitUntilAsync(() => list.ViewModel.Devices != null && list.ViewModel.Devices.All(x => x.IsUpToDate != null));
            return list;
        }

        private static async Task<ManageFirmwareBatchUpgradeViewModel> OpenBatchAsync(AppSession app)
        {
            await app.TapAsync(await OpenFirmwareListAsync(app), "TbBatch_Clicked");
            await app.WaitUntilAsync(() => app.ShownPage is ManageFirmwareBatchUpgradePage);
            return ((ManageFirmwareBatchUpgradePage)await app.CurrentPageAsync()).ViewModel;
        }

        private static Task PlayAsync(AppSession app, System.Action gesture) => app.RunAsync(gesture);

        private static uint StoredVersion(AppSession app, ushort address) => app.Host.App.DbContext.Devices.Single(x => x.MeshAddress == address).FirmwareVersion;

        [Fact]
        public async Task ListShowsTheNewestVersionAndPullToRefreshReadsTheDevices()
        {
            await using var app = await AppSession.StartAsync(new[] { Node(1, Version101), Node(2, Version102) });
            await app.AddZoneAsync("Firm Mesh", "firmpw", Row(1, 0), Row(2, 0));
            var list = await OpenFirmwareListAsync(app);

            await PlayAsync(app, () => list.FindByName<Syncfusion.SfPullToRefresh.XForms.SfPullToRefresh>("PullToRefresh").PlayPull());
            await app.WaitUntilAsync(() => !list.FindByName<Syncfusion.SfPullToRefresh.XForms.SfPullToRefresh>("PullToRefresh").IsRefreshing, 30000);

            var rows = await app.RunAsync(() => list.ViewModel.Devices.Select(x => (x.Version, x.VersionNew, x.IsUpToDate)).ToList());
            Assert.Equal(new[] { ("1.01", Version102, (bool?)false), ("1.02", Version102, (bool?)true) }, rows);
            Assert.Equal(Version101, await app.RunAsync(() => StoredVersion(app, 1)));
        }

        [Fact]
        public async Task UpgradingOneDeviceSendsTheNewestImageAndTheDeviceRunsIt()
        {
            await using var app = await AppSession.StartAsync(new[] { Node(1, Version101) });
            await app.AddZoneAsync("Firm Mesh", "firmpw", Row(1, Version101));
            var list = await OpenFirmwareListAsync(app);
            await app.ChooseAsync("ButtonUpgradeFirmware", async () =>
            {
                await PlayAsync(app, () => list.FindByName<Syncfusion.ListView.XForms.SfListView>("DeviceListView").PlayTap(list.ViewModel.Devices[0]));
                await app.WaitUntilAsync(() => app.ShownPage is ManageFirmwareUpgradePage);
            });
            var upgrade = (ManageFirmwareUpgradeViewModel)(await app.CurrentPageAsync()).BindingContext;

            await PlayAsync(app, () => upgrade.UpgradeCommand.Execute(null));
            await app.WaitUntilAsync(() => upgrade.Progress == 100, 90000);
            await app.AnswerAlertAsync(true);

            Assert.Equal(Version102, SimulatedMeshRadio.Find(0x00300001).FirmwareVersion);
            Assert.Equal(Version102, await app.RunAsync(() => StoredVersion(app, 1)));
            await app.WaitUntilAsync(() => app.ShownPage == list);
        }

        [Fact]
        public async Task BatchUpgradeBringsEveryOutdatedDeviceToTheNewestVersion()
        {
            await using var app = await AppSession.StartAsync(new[] { Node(1, Version101), Node(2, Version101) });
            await app.AddZoneAsync("Firm Mesh", "firmpw", Row(1, Version101), Row(2, Version101));
            var batch = await OpenBatchAsync(app);

            await PlayAsync(app, () => batch.BeginCommand.Execute(null));
            await app.WaitUntilAsync(() => batch.Message.Contains("Batch firmware upgrade completed"), 240000);

            Assert.All(SimulatedMeshRadio.Nodes, node => Assert.Equal(Version102, node.FirmwareVersion));
            Assert.Equal(new[] { Version102, Version102 }, await app.RunAsync(() => new[] { StoredVersion(app, 1), StoredVersion(app, 2) }));
        }

        [Fact]
        public async Task AbortingABatchStopsItBeforeTheNextDevice()
        {
            await using var app = await AppSession.StartAsync(new[] { Node(1, Version101), Node(2, Version101) });
            await app.AddZoneAsync("Firm Mesh", "firmpw", Row(1, Version101), Row(2, Version101));
            var batch = await OpenBatchAsync(app);
            ICommand begin = await app.RunAsync(() => batch.BeginCommand);
            await PlayAsync(app, () => begin.Execute(null));
            await app.WaitUntilAsync(() => StoredVersion(app, 1) == Version102, 120000);

            await PlayAsync(app, () => batch.CancelCommand.Execute(null));
            await app.AnswerAlertAsync(true);
            await app.WaitUntilAsync(() => begin.CanExecute(null));

            Assert.Equal(Version101, SimulatedMeshRadio.Find(0x00300002).FirmwareVersion);
            Assert.DoesNotContain("Batch firmware upgrade completed", batch.Message);
            Assert.IsType<ManageFirmwareListPage>(await app.CurrentPageAsync());
        }
    }
}
