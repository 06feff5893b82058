/*
 * End-to-end tests for the firmware list, single upgrade and batch upgrade pages, run against
 * simulated mesh nodes and a cloud server process started fresh for each test. The tests reach the
 * firmware list through the Manage menu and wait until every row has been checked against the
 * cloud. They then upgrade one device or run a batch, and compare the version on the simulated
 * node with the FirmwareVersion stored in its database row. Node and Row build matching nodes and
 * rows from the same mesh address.
 */
using System.IO;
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
    /// <summary>
    /// Shares a collection with the configure tests so that neither class runs in parallel with the
    /// other while both use the static SimulatedMeshRadio calls.
    /// </summary>
    [Collection("SimulatedMeshRadio")]
    public class FirmwareTests : IAsyncLifetime
    {
        /// <summary>
        /// Set by InitializeAsync. xUnit builds a new instance for each test, so each test gets its
        /// own server and data path.
        /// </summary>
        private CloudServerProcess cloud;

        // The cloud stand-in offers 1.01 and 1.02 for manufacturer 4d4b, product 175d, profile 1000 (a lamp).
        private const uint Version101 = 0x31302E31;
        private const uint Version102 = 0x32302E31;
        private const uint Version200 = 0x30302E32; // the list test adds 2.00 to its copy of the data
        // A light interface (product 1760, profile 1100) runs 1.05; the cloud has no firmware for it.
        private const uint Version105 = 0x35302E31;

        /// <summary>
        /// xUnit calls this before each test and DisposeAsync after it, so the server is disposed
        /// even when a test fails.
        /// </summary>
        public async Task InitializeAsync() => cloud = await CloudServerProcess.StartAsync();

        public Task DisposeAsync()
        {
            cloud.Dispose();
            return Task.CompletedTask;
        }

        /// <summary>
        /// DeviceId follows the same 0x00300000 + address scheme as Row. Rssi drops by one per
        /// address, for example -51 for address 1 and -53 for address 3.
        /// </summary>
        private static SimulatedDeviceSpec Node(ushort address, uint version, string kind = "Lamp", ushort product = 0x175D) => new SimulatedDeviceSpec
        {
            DeviceId = 0x00300000u + address, Kind = kind, MeshName = "Firm Mesh", MeshPassword = "firmpw", MeshAddress = address,
            ManufacturerId = 0x4D4B, ProductId = product, Version = version, Rssi = -50 - address
        };

        /// <summary>
        /// version is the FirmwareVersion the row starts with. The list test passes 0 and then
        /// expects the value read from the device to be stored.
        /// </summary>
        private static ZdbDevice Row(ushort address, uint version, ushort product = 0x175D, ushort profile = 0x1000) => new ZdbDevice
        {
            DeviceId = 0x00300000u + address, Name = "Lamp " + address, Icon = "Lamp", MeshAddress = address,
            ManufacturerId = 0x4D4B, ProductId = product, ProfileId = profile, FirmwareVersion = version
        };

        /// <summary>
        /// Reaches the list by tapping Manage, then its Firmware entry. It returns only after
        /// Devices is loaded and every row's IsUpToDate has been set.
        /// </summary>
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

        /// <summary>
        /// Runs a UI gesture such as a tap, a pull or a command through app.RunAsync.
        /// </summary>
        private static Task PlayAsync(AppSession app, System.Action gesture) => app.RunAsync(gesture);

        /// <summary>
        /// Reads the FirmwareVersion of the row with that mesh address; Single throws if no row or
        /// several rows match.
        /// </summary>
        private static uint StoredVersion(AppSession app, ushort address) => app.Host.App.DbContext.Devices.Single(x => x.MeshAddress == address).FirmwareVersion;

        [Fact]
        public async Task ListShowsTheNewestVersionAndPullToRefreshReadsTheDevices()
        {
            // 2.00 is the newest although its file name sorts before 1.02's (32302e31).
            File.WriteAllText(Path.Combine(cloud.DataPath, "firmware", "4d4b", "175d", "1000", "30302e32.hex"), "# 2.00\n322e3030");
            await using var app = await AppSession.StartAsync(new[] { Node(1, Version101), Node(2, Version200), Node(3, Version105, "LightInterface", 0x1760) });
            // Rows start at version 0, so the versions shown come from reading the devices.
            await app.AddZoneAsync("Firm Mesh", "firmpw", Row(1, 0), Row(2, 0), Row(3, 0, 0x1760, 0x1100));
            var list = await OpenFirmwareListAsync(app);

            // Pulls to refresh, then waits until IsRefreshing turns false again.
            await PlayAsync(app, () => list.FindByName<Syncfusion.SfPullToRefresh.XForms.SfPullToRefresh>("PullToRefresh").PlayPull());
            await app.WaitUntilAsync(() => !list.FindByName<Syncfusion.SfPullToRefresh.XForms.SfPullToRefresh>("PullToRefresh").IsRefreshing, 30000);

            var rows = await app.RunAsync(() => list.ViewModel.Devices.Select(x => (x.Version, x.VersionNew, x.IsUpToDate)).ToList());
            // The light interface shows as up to date, as the app shows a version it cannot get.
            Assert.Equal(new[] { ("1.01", Version200, (bool?)false), ("2.00", Version200, (bool?)true), ("1.05", 0u, (bool?)true) }, rows);
            // The refresh also stored the version read from node 1 in place of 0.
            Assert.Equal(Version101, await app.RunAsync(() => StoredVersion(app, 1)));
        }

        [Fact]
        public async Task UpgradingOneDeviceSendsTheNewestImageAndTheDeviceRunsIt()
        {
            await using var app = await AppSession.StartAsync(new[] { Node(1, Version101) });
            await app.AddZoneAsync("Firm Mesh", "firmpw", Row(1, Version101));
            var list = await OpenFirmwareListAsync(app);
            // ChooseAsync answers the action sheet raised by the row tap with the
            // ButtonUpgradeFirmware option.
            await app.ChooseAsync("ButtonUpgradeFirmware", async () =>
            {
                await PlayAsync(app, () => list.FindByName<Syncfusion.ListView.XForms.SfListView>("DeviceListView").PlayTap(list.ViewModel.Devices[0]));
                await app.WaitUntilAsync(() => app.ShownPage is ManageFirmwareUpgradePage);
            });
            var upgrade = (ManageFirmwareUpgradeViewModel)(await app.CurrentPageAsync()).BindingContext;

            await PlayAsync(app, () => upgrade.UpgradeCommand.Execute(null));
            // Waits up to 90000 for Progress to reach 100, then answers the closing alert with
            // yes.
            await app.WaitUntilAsync(() => upgrade.Progress == 100, 90000);
            await app.AnswerAlertAsync(true);

            // Both the node and its row end on Version102, the newest image for this lamp, and the
            // app returns to the list page.
            Assert.Equal(Version102, SimulatedMeshRadio.Find(0x00300001).FirmwareVersion);
            Assert.Equal(Version102, await app.RunAsync(() => StoredVersion(app, 1)));
            await app.WaitUntilAsync(() => app.ShownPage == list);
        }

        [Fact]
        public async Task BatchUpgradeBringsEveryOutdatedDeviceToTheNewestVersionAndSkipsOneWithNoCloudFirmware()
        {
            await using var app = await AppSession.StartAsync(new[] { Node(1, Version101), Node(2, Version101), Node(3, Version105, "LightInterface", 0x1760) });
            await app.AddZoneAsync("Firm Mesh", "firmpw", Row(1, Version101), Row(2, Version101), Row(3, Version105, 0x1760, 0x1100));
            var batch = await OpenBatchAsync(app);

            await PlayAsync(app, () => batch.BeginCommand.Execute(null));
            await app.WaitUntilAsync(() => batch.Message.Contains("Batch firmware upgrade completed"), 240000);

            // Nodes are compared in the order the specs were given. Node 3 keeps Version105
            // because the cloud has no firmware for its product.
            Assert.Equal(new[] { Version102, Version102, Version105 }, SimulatedMeshRadio.Nodes.Select(node => node.FirmwareVersion));
            Assert.Equal(new[] { Version102, Version102, Version105 }, await app.RunAsync(() => new[] { StoredVersion(app, 1), StoredVersion(app, 2), StoredVersion(app, 3) }));
        }

        [Fact]
        public async Task BatchUpgradeEndsWhenAnOutdatedDeviceKeepsRefusingTheConnection()
        {
            var node = Node(1, Version101);
            // The node's mesh password differs from the zone's, so the app cannot log in to it.
            // The batch must still finish, and the node keeps Version101.
            node.MeshPassword = "otherpw";
            await using var app = await AppSession.StartAsync(new[] { node });
            await app.AddZoneAsync("Firm Mesh", "firmpw", Row(1, Version101));
            var batch = await OpenBatchAsync(app);

            await PlayAsync(app, () => batch.BeginCommand.Execute(null));
            await app.WaitUntilAsync(() => batch.Message.Contains("Batch firmware upgrade completed"), 240000);

            Assert.Equal(Version101, SimulatedMeshRadio.Find(0x00300001).FirmwareVersion);
        }

        [Fact]
        public async Task AbortingABatchStopsItBeforeTheNextDevice()
        {
            await using var app = await AppSession.StartAsync(new[] { Node(1, Version101), Node(2, Version101) });
            await app.AddZoneAsync("Firm Mesh", "firmpw", Row(1, Version101), Row(2, Version101));
            var batch = await OpenBatchAsync(app);
            // The command is kept so that its CanExecute can be checked after cancelling.
            ICommand begin = await app.RunAsync(() => batch.BeginCommand);
            await PlayAsync(app, () => begin.Execute(null));
            await app.WaitUntilAsync(() => StoredVersion(app, 1) == Version102, 120000);

            // Cancels only once the first device's stored version is Version102, then confirms the
            // alert and waits until Begin can run again.
            await PlayAsync(app, () => batch.CancelCommand.Execute(null));
            await app.AnswerAlertAsync(true);
            await app.WaitUntilAsync(() => begin.CanExecute(null));

            // The second device was not upgraded, the completion message never appeared, and the
            // list page is shown again.
            Assert.Equal(Version101, SimulatedMeshRadio.Find(0x00300002).FirmwareVersion);
            Assert.DoesNotContain("Batch firmware upgrade completed", batch.Message);
            Assert.IsType<ManageFirmwareListPage>(await app.CurrentPageAsync());
        }
    }
}
