using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Plugin.BLE.Simulation;
using Rg.Plugins.Popup.Services;
using Syncfusion.ListView.XForms;
using Syrivan.BradeFen;
using Syrivan.BradeFen.Command;
using Syrivan.Smart.Localization;
using Syrivan.Smart.ViewModels;
using Syrivan.Smart.Views;
using Syrivan.Zdb.Models;
using Xamarin.Forms;
using Xunit;
using SwipeDirection = Syncfusion.ListView.XForms.SwipeDirection;

namespace Syrivan.Tests.Jobs
{
    /// <summary>
    /// Tests in one xUnit collection never run in parallel. That matters here because the simulated
    /// radio and CloudServer.BaseAddress are static.
    /// </summary>
    [Collection("SimulatedMeshRadio")]
    public class ControlTests
    {
        private const ushort GroupAddress = 0x8001;
        private const byte ActiveLevel = 60;

        /// <summary>
        /// The third lamp is in another mesh, has the strongest signal and shares mesh address 1
        /// with the first. Only the first two are put in the zone, so the other-mesh lamp must stay
        /// out of the locator list and must not answer commands sent to address 1.
        /// </summary>
        private static readonly SimulatedDeviceSpec[] Lamps =
        {
            new SimulatedDeviceSpec { DeviceId = 0x00300001, MeshName = "Home Mesh", MeshPassword = "homepw", MeshAddress = 1, Rssi = -70 },
            new SimulatedDeviceSpec { DeviceId = 0x00300002, MeshName = "Home Mesh", MeshPassword = "homepw", MeshAddress = 2, Rssi = -40 },
            new SimulatedDeviceSpec { DeviceId = 0x00300003, MeshName = "Other Mesh", MeshPassword = "otherpw", MeshAddress = 1, Rssi = -30 },
        };

        private static SimulatedMeshNode Node(int index) => SimulatedMeshRadio.Find(Lamps[index].DeviceId);

        /// <summary>
        /// A zone with two lamps (both in one group if asked), as the user set it up; Control opened from the menu and connected.
        /// </summary>
        private static async Task<(AppSession, ControlPage)> OpenControlAsync(bool withGroup)
        {
            var app = await AppSession.StartAsync(Lamps);
            var devices = Lamps.Take(2).Select((l, i) => new ZdbDevice { DeviceId = l.DeviceId, Name = "Lamp " + (i + 1), Icon = "Lamp", MeshAddress = l.MeshAddress, ProfileId = 0x1000 }).ToArray();
            var zone = await app.AddZoneAsync("Home Mesh", "homepw", devices);
            if (withGroup)
            {
                await app.RunAsync(async () =>
                {
                    var group = new ZdbGroup { GroupId = Guid.NewGuid(), Name = "Hall", Icon = "Home", MeshAddress = GroupAddress, Zone = zone };
                    app.Host.App.DbContext.Groups.Add(group);
                    // The group is saved before the memberships that refer to its GroupId.
                    app.Host.App.DbContext.SaveChanges();
                    app.Host.App.DbContext.GroupDevices.AddRange(devices.Select(d => new ZdbGroupDevice { DeviceId = d.DeviceId, GroupId = group.GroupId }));
                    app.Host.App.DbContext.SaveChanges();
                    app.Host.App.DbContext.Preload();
                    await app.Host.App.MeshService.SetPersistentZone(zone);
                    var session = await app.Host.App.MeshService.EnsureConnected(5000);
                    foreach (var device in devices)
                    {
                        // Membership is also written to each lamp over the mesh. Only then does a
                        // command sent to GroupAddress reach them.
                        await session.SendCommandAsync(new BsGroupConfigRequestCommand(device.MeshAddress, BsGroupConfigOperation.Add, GroupAddress));
                    }
                });
            }
            await app.TapAsync(app.Host.App.MainPage, "MenuControl_Tapped");
            var control = (ControlPage)await app.CurrentPageAsync();
            await app.WaitUntilAsync(() => app.Host.App.MeshService.Session != null);
            return (app, control);
        }

        /// <summary>
        /// Picks the tab as the user does and waits until it has left "connecting".
        /// </summary>
        private static async Task<T> TabAsync<T>(AppSession app, ControlPage control) where T : Page
        {
            // The assignment switches the tab and also yields the page, which is then cast to T.
            var tab = await app.RunAsync(() => (T)(control.CurrentPage = control.Children.OfType<T>().Single()));
            // The tab view models are reached through dynamic. They only need an IsConnecting
            // property here.
            await app.WaitUntilAsync(() => !((dynamic)tab.BindingContext).IsConnecting);
            return tab;
        }

        private static async Task<(ControlDevicePage, ControlDeviceItemViewModel)> DeviceRowAsync(AppSession app, ControlPage control, int lamp)
        {
            var page = await TabAsync<ControlDevicePage>(app, control);
            return (page, page.ViewModel.Devices.Single(d => d.DbModel.DeviceId == Lamps[lamp].DeviceId));
        }

        /// <summary>
        /// Gives both lamps their active level, as their configuration panel does.
        /// </summary>
        private static async Task SetActiveLevelAsync(AppSession app)
        {
            await app.RunAsync(async () =>
            {
                foreach (var lamp in Lamps.Take(2))
                {
                    await app.Host.App.MeshService.Session.SendCommandAsync(new BsConfigSetRequestCommand(lamp.MeshAddress, BsConfigType.LevelActive, ActiveLevel, false));
                }
            });
            // Waits until both nodes hold the level, so a later switch or Set Active cannot run
            // ahead of the configuration.
            await app.WaitUntilAsync(() => Node(0).GetConfig(MeshOpcode.BS_VENDOR_ID, (byte)BsConfigType.LevelActive) == ActiveLevel && Node(1).GetConfig(MeshOpcode.BS_VENDOR_ID, (byte)BsConfigType.LevelActive) == ActiveLevel);
        }

        /// <summary>
        /// Plays the user's gesture on the list, then sets the control popup as the user does and taps Set.
        /// </summary>
        private static Task SetLevelAsync(AppSession app, Action gesture, byte level) => SetAsync(app, gesture, popup =>
        {
            // Override priority with a discrete level. After the change, the row must show
            // IsOverride.
            popup.IsPriorityOverride = true;
            popup.IsLevelDiscrete = true;
            popup.DiscreteLevel = level;
        });

        private static async Task SetAsync(AppSession app, Action gesture, Action<ControlPopupViewModel> choose)
        {
            // The true only gives the lambda a result for RunAsync.
            await app.RunAsync(() => { gesture(); return true; });
            await app.WaitUntilAsync(() => PopupNavigation.Instance.PopupStack.OfType<ControlPopupPage>().Any());
            await app.RunAsync(() =>
            {
                var popup = PopupNavigation.Instance.PopupStack.OfType<ControlPopupPage>().Single();
                choose(popup.ViewModel);
                // Every set in these tests uses the one-hour time choice.
                popup.ViewModel.IsTimeOneHour = true;
                // The Set button's private handler is invoked by reflection. If it is renamed,
                // GetMethod returns null and Invoke throws NullReferenceException.
                popup.GetType().GetMethod("ButtonSet_Clicked", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(popup, new object[] { popup, EventArgs.Empty });
                return true;
            });
        }

        /// <summary>
        /// Swipes the row left and picks the action sheet's button with this text key.
        /// </summary>
        private static Task SwipeAndChooseAsync(AppSession app, SfListView list, object row, string button) =>
            app.ChooseAsync(button, () => app.RunAsync(() => list.PlaySwipe(row, SwipeDirection.Left)));

        [Fact]
        public async Task LevelSetOnADeviceAndOnAGroupReachesTheLampsAndTheRows()
        {
            var (app, control) = await OpenControlAsync(true);
            await using var _ = app;
            var (devicePage, lamp) = await DeviceRowAsync(app, control, 1);

            // Only lamp 2 (mesh address 2) is set, so lamp 1 must stay at level 0.
            await SetLevelAsync(app, () => devicePage.FindByName<SfListView>("DeviceListView").PlayTap(lamp), 40);

            await app.WaitUntilAsync(() => Node(1).Level == 40 && lamp.IsOn && lamp.IsOverride);
            Assert.Equal(0, Node(0).Level);

            var groupPage = await TabAsync<ControlGroupPage>(app, control);
            var hall = groupPage.ViewModel.Groups.Single();
            await SetLevelAsync(app, () => groupPage.FindByName<SfListView>("GroupListView").PlayTap(hall), 25);

            // A group command at GroupAddress moves both member lamps to 25. That includes lamp 2,
            // which was at 40.
            await app.WaitUntilAsync(() => Node(0).Level == 25 && Node(1).Level == 25 && hall.IsOn && hall.IsOverride);
        }

        [Fact]
        public async Task SwitchTurnsADeviceOnAtItsActiveLevelAndOff()
        {
            var (app, control) = await OpenControlAsync(false);
            await using var _ = app;
            var (_, lamp) = await DeviceRowAsync(app, control, 0);
            await SetActiveLevelAsync(app);

            // The switch toggles three times: on at the active level, off, then on again. The
            // second "on" shows the lamp goes back to the active level rather than staying off.
            await app.RunAsync(() => { lamp.SwitchCommand.Execute(null); return true; });
            await app.WaitUntilAsync(() => Node(0).Level == ActiveLevel && lamp.IsOn);
            await app.RunAsync(() => { lamp.SwitchCommand.Execute(null); return true; });
            await app.WaitUntilAsync(() => Node(0).Level == 0 && !lamp.IsOn);
            await app.RunAsync(() => { lamp.SwitchCommand.Execute(null); return true; });
            await app.WaitUntilAsync(() => Node(0).Level == ActiveLevel && lamp.IsOn);
        }

        [Fact]
        public async Task AutomaticWithSetActivePutsAGroupsLampsAtTheirActiveLevel()
        {
            var (app, control) = await OpenControlAsync(true);
            await using var _ = app;
            await SetActiveLevelAsync(app);
            var groupPage = await TabAsync<ControlGroupPage>(app, control);
            var hall = groupPage.ViewModel.Groups.Single();

            await SetAsync(app, () => groupPage.FindByName<SfListView>("GroupListView").PlayTap(hall), popup =>
            {
                popup.IsPriorityAutonomous = true;
                popup.IsSetActive = true;
            });

            // Autonomous priority leaves the group on but not marked as an override.
            await app.WaitUntilAsync(() => Node(0).Level == ActiveLevel && Node(1).Level == ActiveLevel && hall.IsOn && !hall.IsOverride);
        }

        [Fact]
        public async Task IdentifyMakesADeviceAndAGroupBlink()
        {
            var (app, control) = await OpenControlAsync(true);
            await using var _ = app;
            var (devicePage, lamp) = await DeviceRowAsync(app, control, 0);

            await SwipeAndChooseAsync(app, devicePage.FindByName<SfListView>("DeviceListView"), lamp, "ButtonIdentify");
            // IdentifyCount accumulates over the test. Lamp 1 blinks once as a device and once
            // more through the group, giving 2; lamp 2 blinks only through the group, giving 1.
            await app.WaitUntilAsync(() => Node(0).IdentifyCount == 1);
            Assert.Equal(0, Node(1).IdentifyCount);

            var groupPage = await TabAsync<ControlGroupPage>(app, control);
            var hall = groupPage.ViewModel.Groups.Single();
            await SwipeAndChooseAsync(app, groupPage.FindByName<SfListView>("GroupListView"), hall, "ButtonIdentify");
            await app.WaitUntilAsync(() => Node(0).IdentifyCount == 2 && Node(1).IdentifyCount == 1);
            // Identifying must not switch either lamp on.
            Assert.Equal(0, Node(0).Level + Node(1).Level);
        }

        [Fact]
        public async Task AFavouriteDeviceIsSavedAndShownOnTheFavouritesTab()
        {
            var (app, control) = await OpenControlAsync(false);
            await using var _ = app;
            var (devicePage, lamp) = await DeviceRowAsync(app, control, 1);

            await SwipeAndChooseAsync(app, devicePage.FindByName<SfListView>("DeviceListView"), lamp, "ButtonAddToFavorite");
            await app.WaitUntilAsync(() => app.Host.App.DbContext.Devices.AsEnumerable().Single(d => d.DeviceId == Lamps[1].DeviceId).IsFavorite);

            var favoritePage = await TabAsync<ControlFavoritePage>(app, control);
            Assert.Equal(new[] { "Lamp 2" }, await app.RunAsync(() => favoritePage.ViewModel.Favorites.Select(f => f.Name).ToArray()));
        }

        [Fact]
        public async Task DeviceLocatorListsTheZoneDevicesAndATapMakesOneBlink()
        {
            var (app, control) = await OpenControlAsync(false);
            await using var _ = app;

            await app.TapAsync(control, "TbDeviceLocator_Clicked");
            var locator = await app.RunAsync(() => PopupNavigation.Instance.PopupStack.OfType<DeviceLocatorPopupPage>().Single());
            // Allows 10 s, longer than the other waits, for the locator's device list to appear.
            await app.WaitUntilAsync(() => locator.ViewModel.Devices != null, 10000);

            var rows = await app.RunAsync(() => locator.ViewModel.Devices.OrderByDescending(d => d.Rssi).ToList());
            // The other-mesh lamp (-30 dBm) must be absent even though it is strongest. Sorted by
            // RSSI, rows[1] is Lamp 1, which is Node(0).
            Assert.Equal(new[] { "Lamp 2 -40 dBm", "Lamp 1 -70 dBm" }, rows.Select(r => r.Name + " " + r.RssiString));
            await app.RunAsync(() => { locator.FindByName<SfListView>("DeviceListView").PlayTap(rows[1]); return true; });
            await app.WaitUntilAsync(() => Node(0).IdentifyCount == 1);
        }
    }
}
