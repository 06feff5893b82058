/*
 * xUnit tests that drive the app's device management screens against a simulated BLE mesh radio.
 * Each test starts an AppSession with a set of simulated devices and adds a "Home Mesh" zone, then
 * reaches the Manage menu. It acts through page handler names, list gestures and view-model
 * commands, and checks both the database rows and the simulated nodes' state. Work that touches
 * pages, view models or the DbContext goes through app.RunAsync. The shared helpers handle the
 * steps every test repeats in the same order: open the device list, wait for a page, tap the
 * single row, enter a password and confirm an add.
 */
using System.Linq;
using System.Threading.Tasks;
using Plugin.BLE.Simulation;
using Rg.Plugins.Popup.Services;
using Syncfusion.ListView.XForms;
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
    /// Tests in the same xUnit collection never run in parallel, which keeps them from interleaving
    /// on the static SimulatedMeshRadio lookup used throughout.
    /// </summary>
    [Collection("SimulatedMeshRadio")]
    public class ManageDeviceTests
    {
        [Fact]
        public async Task SignInIsRefusedWithAWrongPasswordAndAcceptedWithTheRightOne()
        {
            await using var app = await AppSession.StartAsync(new[] { StartTests.Lamp });
            var zone = await app.AddZoneAsync("Home Mesh", "homepw", StartTests.LampRow());
            // Storing a hash of "manager" makes the zone demand that password, so this is the only
            // test that goes through the password prompt.
            await app.RunAsync(() => { zone.ManagerPasswordHash = PasswordHashService.Hash("manager"); return app.Host.App.DbContext.SaveChangesAsync(); });

            await app.TapAsync(app.Host.App.MainPage, "MenuManage_Tapped");
            await EnterPasswordAsync(app, "wrong");
            // AnswerAlertAsync returns the alert's message and answers it; the wrong password must
            // produce the localized incorrect-password text.
            Assert.Equal(Translator.GetString("AlertMessageIncorrectPassword"), await app.AnswerAlertAsync(true));
            var manage = (ManagePage)await app.CurrentPageAsync();
            Assert.False(await app.RunAsync(() => manage.ViewModel.IsAuthenticated));
            // A refused password must leave no manager password on the app and the page
            // unauthenticated.
            Assert.Null(await app.RunAsync(() => app.Host.App.ActiveZoneManagerPassword));

            // The first prompt is already closed, so the sign-in command is run again to open a
            // fresh one.
            await app.RunAsync(() => { manage.ViewModel.SignInCommand.Execute(null); return Task.CompletedTask; });
            await EnterPasswordAsync(app, "manager");

            await app.WaitUntilAsync(() => manage.ViewModel.IsAuthenticated);
        }

        [Fact]
        public async Task AddsTwoFactoryNewDevicesInMeshModeThatThenAnswerOnTheZonesMesh()
        {
            // FactoryNew devices are not in the zone's table, so they are the ones the add pages
            // offer.
            await using var app = await AppSession.StartAsync(new[] { FactoryNew(0x00300001), FactoryNew(0x00300002) });
            await app.AddZoneAsync("Home Mesh", "homepw");
            var list = await OpenDeviceListAsync(app);

            await app.ChooseAsync("ButtonMeshMode", () => app.TapAsync(list, "TbAdd_Clicked"));
            var add = await WaitForPageAsync<ManageDeviceAddMeshPage>(app);
            // Discovery can be slow, so the wait allows 30000 instead of the default timeout.
            await app.WaitUntilAsync(() => add.ViewModel.Devices?.Count == 2, 30000);
            foreach (var item in await app.RunAsync(() => add.ViewModel.Devices.ToList()))
            {
                // Holding a row selects it and switches the device on.
                await app.RunAsync(() => { add.FindByName<SfListView>("DeviceListView").PlayHold(item); return Task.CompletedTask; });
                // Each hold must finish before the next starts: the loop waits until the node
                // reports level 100 and no popup is left on the stack.
                await app.WaitUntilAsync(() => SimulatedMeshRadio.Find(item.DeviceId).Level == 100 && !PopupNavigation.Instance.PopupStack.Any());
            }
            await AddSelectedAsync(app, add, "ButtonAddDevices_Clicked");

            await AssertAddedAndAnsweringAsync(app, list);
        }

        [Fact]
        public async Task AddsTwoFactoryNewDevicesInDirectModeThatThenAnswerOnTheZonesMesh()
        {
            await using var app = await AppSession.StartAsync(new[] { FactoryNew(0x00300001), FactoryNew(0x00300002) });
            await app.AddZoneAsync("Home Mesh", "homepw");
            var list = await OpenDeviceListAsync(app);

            await app.ChooseAsync("ButtonDirectMode", () => app.TapAsync(list, "TbAdd_Clicked"));
            var add = await WaitForPageAsync<ManageDeviceAddDirectPage>(app);
            await app.WaitUntilAsync(() => add.ViewModel.Devices?.Count == 2, 30000);
            // Direct mode selects by plain taps, so both rows are tapped in one RunAsync with no
            // waiting between them.
            await app.RunAsync(() =>
            {
                foreach (var item in add.ViewModel.Devices)
                {
                    add.FindByName<SfListView>("DeviceListView").PlayTap(item);
                }
                return Task.CompletedTask;
            });
            await AddSelectedAsync(app, add, "ButtonAddDevices_Clicked");

            await AssertAddedAndAnsweringAsync(app, list);
        }

        [Fact]
        public async Task InformationIsQueriedFromTheDeviceAndSaved()
        {
            await using var app = await AppSession.StartAsync(new[] { StartTests.Lamp });
            await app.AddZoneAsync("Home Mesh", "homepw", StartTests.LampRow());
            var list = await OpenDeviceListAsync(app);

            await app.ChooseAsync("ButtonInformation", () => TapRowAsync(app, list));

            // The firmware text comes from the alert built from the device's answer, and the same
            // data must also be written to the single device row.
            Assert.Contains("Firmware Version = 1.23", await app.AnswerAlertAsync(true));
            var row = await app.RunAsync(() => app.Host.App.DbContext.Devices.Single());
            Assert.Equal(0x33322E31u, row.FirmwareVersion);
            Assert.Equal(1, row.ManufacturerId);
        }

        [Fact]
        public async Task EditSavesNameAndDescription()
        {
            await using var app = await AppSession.StartAsync(new[] { StartTests.Lamp });
            await app.AddZoneAsync("Home Mesh", "homepw", StartTests.LampRow());
            var list = await OpenDeviceListAsync(app);

            await app.ChooseAsync("ButtonEdit", () => TapRowAsync(app, list));
            var edit = await WaitForPageAsync<ManageDeviceEditPage>(app);
            await app.RunAsync(() =>
            {
                edit.ViewModel.Name = "Desk lamp";
                edit.ViewModel.Description = "By the window";
                // The name and description are set on the view model before the update command
                // runs, so the command saves these values.
                edit.ViewModel.UpdateDeviceCommand.Execute(null);
                return Task.CompletedTask;
            });
            // The confirmation alert is answered before the test expects the app to go back to the
            // device list.
            await app.AnswerAlertAsync(true);

            await WaitForPageAsync<ManageDeviceListPage>(app);
            var row = await app.RunAsync(() => app.Host.App.DbContext.Devices.Single());
            Assert.Equal(("Desk lamp", "By the window"), (row.Name, row.Description));
        }

        [Fact]
        public async Task GroupMembershipIsWrittenToTheDevicesGroupTableAndTheDatabase()
        {
            await using var app = await AppSession.StartAsync(new[] { StartTests.Lamp });
            var zone = await app.AddZoneAsync("Home Mesh", "homepw", StartTests.LampRow());
            await app.RunAsync(() =>
            {
                // The group starts with an empty GroupDevices list and mesh address 0x8001, so any
                // membership found later comes from the Apply step.
                app.Host.App.DbContext.Groups.Add(new ZdbGroup { GroupId = System.Guid.NewGuid(), Name = "Hall", Icon = "Home", MeshAddress = 0x8001, Zone = zone, GroupDevices = new System.Collections.Generic.List<ZdbGroupDevice>() });
                return app.Host.App.DbContext.SaveChangesAsync();
            });
            var list = await OpenDeviceListAsync(app);

            await app.ChooseAsync("ButtonGroups", () => TapRowAsync(app, list));
            var groups = await WaitForPageAsync<ManageDeviceGroupListPage>(app);
            await app.RunAsync(() =>
            {
                // Tapping the only group row selects it for the device chosen on the list page.
                groups.FindByName<SfListView>("GroupListView").PlayTap(groups.ViewModel.Groups.Single());
                return Task.CompletedTask;
            });
            await app.TapAsync(groups, "TbApply_Clicked");

            await WaitForPageAsync<ManageDeviceListPage>(app);
            // The simulated node's group table must hold exactly the one group address, 0x8001,
            // and nothing else.
            Assert.Equal(new ushort[] { 0x8001 }, SimulatedMeshRadio.Find(StartTests.Lamp.DeviceId).Groups);
            Assert.Equal("Hall", await app.RunAsync(() => app.Host.App.DbContext.GroupDevices.Single().Group.Name));
        }

        [Fact]
        public async Task DeleteRemovesTheDeviceFromTheMeshAndTheDatabase()
        {
            await using var app = await AppSession.StartAsync(new[] { StartTests.Lamp });
            await app.AddZoneAsync("Home Mesh", "homepw", StartTests.LampRow());
            var list = await OpenDeviceListAsync(app);

            await app.ChooseAsync("ButtonDelete", () => TapRowAsync(app, list));
            await app.AnswerAlertAsync(true);

            // Both the database and the list view model must be empty; either alone would pass a
            // half-done delete.
            await app.WaitUntilAsync(() => !app.Host.App.DbContext.Devices.Any() && list.ViewModel.Devices.Count == 0, 30000);
            // The node no longer carrying "Home Mesh" shows that the delete reached the device
            // itself, not only the database.
            Assert.Equal("Default Mesh", SimulatedMeshRadio.Find(StartTests.Lamp.DeviceId).MeshName);
        }

        [Fact]
        public async Task TheDeviceLocatorHeldTwiceClosesOnceWithTheFirstChoice()
        {
            await using var app = await AppSession.StartAsync(new[] { StartTests.Lamp });
            await app.AddZoneAsync("Home Mesh", "homepw", StartTests.LampRow());
            var list = await OpenDeviceListAsync(app);

            await app.TapAsync(list, "TbDeviceLocator_Clicked");
            var locator = await app.RunAsync(() => PopupNavigation.Instance.PopupStack.OfType<DeviceLocatorPopupPage>().Single());
            // The locator fills its list on its own, so the test waits until it has found the one
            // lamp.
            await app.WaitUntilAsync(() => locator.ViewModel.Devices?.Count == 1, 10000);
            // A double hold: the second comes before the popup is gone.
            await app.RunAsync(() =>
            {
                var row = locator.ViewModel.Devices.Single();
                locator.FindByName<SfListView>("DeviceListView").PlayHold(row);
                locator.FindByName<SfListView>("DeviceListView").PlayHold(row);
            });

            await app.WaitUntilAsync(() => !PopupNavigation.Instance.PopupStack.Any());
            // SelectTask completes with the chosen row; its device id must be the lamp's, and the
            // empty popup stack shows it closed.
            Assert.Equal(StartTests.Lamp.DeviceId, (await locator.ViewModel.SelectTask).DeviceId);
        }

        /// <summary>
        /// Only the id and kind are set; every other spec field keeps its default.
        /// </summary>
        private static SimulatedDeviceSpec FactoryNew(uint deviceId) => new SimulatedDeviceSpec { DeviceId = deviceId, Kind = "Lamp" };

        /// <summary>
        /// Taps the given add handler, checks that the localized confirm-adding text was shown and
        /// answers yes.
        /// </summary>
        private static async Task AddSelectedAsync(AppSession app, Page add, string handler)
        {
            await app.TapAsync(add, handler);
            Assert.Equal(Translator.GetString("AlertMessageConfirmAddingDevicesToZone"), await app.AnswerAlertAsync(true));
        }

        /// <summary>
        /// Both devices are in the zone's table with their own address and the default icon, carry
        /// the zone's mesh, and blink when identified from the device list.
        /// </summary>
        private static async Task AssertAddedAndAnsweringAsync(AppSession app, ManageDeviceListPage list)
        {
            // Adding several devices can take long, so returning to the list page is given 60000.
            await WaitForPageAsync<ManageDeviceListPage>(app, 60000);
            await app.WaitUntilAsync(() => list.ViewModel.Devices.Count == 2);
            // Ordering by DeviceId makes the comparison with the expected id array independent of
            // insertion order.
            var rows = await app.RunAsync(() => app.Host.App.DbContext.Devices.OrderBy(x => x.DeviceId).ToList());
            Assert.Equal(new uint[] { 0x00300001, 0x00300002 }, rows.Select(x => x.DeviceId));
            // Two distinct addresses in the range 1 to 0xFF prove both that each device got its
            // own address and that each lies in that range. For example, addresses 1 and 2 give a
            // count of 2, but 1 and 1 give 1.
            Assert.Equal(2, rows.Select(x => x.MeshAddress).Distinct().Count(x => x >= 1 && x <= 0xFF));
            Assert.All(rows, row =>
            {
                // Each row must get the default icon and profile id 0x1000 and belong to the "Home
                // Mesh" zone.
                Assert.Equal(("LightBulb", (ushort)0x1000, "Home Mesh"), (row.Icon, row.ProfileId, row.Zone.MeshName));
                var node = SimulatedMeshRadio.Find(row.DeviceId);
                // The simulated node must carry the zone's mesh name and password and the same
                // mesh address as its database row.
                Assert.Equal(("Home Mesh", "homepw", row.MeshAddress), (node.MeshName, node.MeshPassword, node.MeshAddress));
            });

            foreach (var item in await app.RunAsync(() => list.ViewModel.Devices.ToList()))
            {
                // A right swipe on a row sends an identify to that device, and the wait checks
                // that each node was identified exactly once.
                await app.RunAsync(() => { list.FindByName<SfListView>("DeviceListView").PlaySwipe(item, Syncfusion.ListView.XForms.SwipeDirection.Right); return Task.CompletedTask; });
                await app.WaitUntilAsync(() => SimulatedMeshRadio.Find(item.DbModel.DeviceId).IdentifyCount == 1, 30000);
            }
        }

        /// <summary>
        /// Opens Manage, then Devices, and returns the list page once its Devices collection is
        /// set. No password is entered here, so it waits for the Manage page to become
        /// authenticated on its own.
        /// </summary>
        private static async Task<ManageDeviceListPage> OpenDeviceListAsync(AppSession app)
        {
            await app.TapAsync(app.Host.App.MainPage, "MenuManage_Tapped");
            var manage = await WaitForPageAsync<ManagePage>(app);
            await app.WaitUntilAsync(() => manage.ViewModel.IsAuthenticated);
            await app.TapAsync(manage, "MenuDevices_Tapped");
            var list = await WaitForPageAsync<ManageDeviceListPage>(app);
            await app.WaitUntilAsync(() => list.ViewModel.Devices != null);
            return list;
        }

        /// <summary>
        /// Expects the list to hold exactly one device; Single throws for zero or more than one.
        /// </summary>
        private static Task TapRowAsync(AppSession app, ManageDeviceListPage list) => app.RunAsync(() =>
        {
            list.FindByName<SfListView>("DeviceListView").PlayTap(list.ViewModel.Devices.Single());
            return Task.CompletedTask;
        });

        /// <summary>
        /// Polls the visible page inside the main page's Detail navigation stack until it is of
        /// type T, then returns it cast to T. The casts assume MainPage has a NavigationPage as its
        /// Detail.
        /// </summary>
        private static async Task<T> WaitForPageAsync<T>(AppSession app, int timeout = 15000) where T : Page
        {
            await app.WaitUntilAsync(() => ((NavigationPage)((MainPage)app.Host.App.MainPage).Detail).CurrentPage is T, timeout);
            return (T)await app.CurrentPageAsync();
        }

        private static async Task EnterPasswordAsync(AppSession app, string password)
        {
            await app.WaitUntilAsync(() => PopupNavigation.Instance.PopupStack.OfType<PasswordInputPopupPage>().Any());
            await app.RunAsync(() =>
            {
                // Last takes the most recently pushed password popup, which is the one that waited
                // for input.
                var viewModel = PopupNavigation.Instance.PopupStack.OfType<PasswordInputPopupPage>().Last().ViewModel;
                viewModel.Password = password;
                viewModel.DoneCommand.Execute(null);
                return Task.CompletedTask;
            });
        }
    }
}
