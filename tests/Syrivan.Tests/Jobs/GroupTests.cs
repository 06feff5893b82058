/*
 * End-to-end tests that drive the app's group screens against two simulated lamps and then check
 * both the lamps' radio state and the database. GroupOfTwoLampsAsync is the shared setup. It
 * starts the app, adds a zone holding both lamps, creates the group "Hall" through Manage →
 * Groups, and adds both lamps as individual devices. It returns the session, the group list page
 * and the member page still on the navigation stack. Each test continues from there with control,
 * configuration, member removal or deletion. Action sheets are answered by AnswerNextActionSheet,
 * which must be called before the tap that raises the sheet.
 */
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
using Xamarin.Forms.Internals;
using Xunit;
using SwipeDirection = Syncfusion.ListView.XForms.SwipeDirection;

namespace Syrivan.Tests.Jobs
{
    /// <summary>
    /// Every xUnit test in the "SimulatedMeshRadio" collection runs one at a time, so these tests
    /// never overlap on the static SimulatedMeshRadio lookup; SceneScheduleTests is in the same
    /// collection.
    /// </summary>
    [Collection("SimulatedMeshRadio")]
    public class GroupTests
    {
        /// <summary>
        /// Both lamps share one mesh name and password and differ only in device id and mesh
        /// address (11 and 12), so they join the same zone.
        /// </summary>
        static readonly SimulatedDeviceSpec Lamp1 = new SimulatedDeviceSpec { DeviceId = 0x00200011, Kind = "Lamp", MeshName = "Home Mesh", MeshPassword = "homepw", MeshAddress = 11 };
        static readonly SimulatedDeviceSpec Lamp2 = new SimulatedDeviceSpec { DeviceId = 0x00200012, Kind = "Lamp", MeshName = "Home Mesh", MeshPassword = "homepw", MeshAddress = 12 };

        // MessagingCenter holds its subscribers weakly.
        static readonly object actionSheetAnswerer = new object();

        /// <summary>
        /// Builds the database row for a simulated lamp; the name comes from the mesh address, so
        /// Lamp1 becomes "Lamp 11", the text checked later against the member list.
        /// </summary>
        static ZdbDevice Row(SimulatedDeviceSpec spec) => new ZdbDevice { DeviceId = spec.DeviceId, Name = "Lamp " + spec.MeshAddress, Icon = "Lamp", MeshAddress = spec.MeshAddress, ProfileId = 0x1000 };

        /// <summary>
        /// Waits for a page of type T, then reads it on the main thread.
        /// </summary>
        static async Task<T> WaitForPageAsync<T>(AppSession app) where T : Page
        {
            // An open popup keeps the wait going, so a page sitting behind a popup does not count
            // as shown yet.
            await app.WaitUntilAsync(() => app.ShownPage is T && !PopupNavigation.Instance.PopupStack.Any());
            return (T)await app.RunAsync(() => app.ShownPage);
        }

        /// <summary>
        /// Answers the next action sheet with the button of this key, as the user's tap.
        /// </summary>
        static void AnswerNextActionSheet(string buttonKey)
        {
            // The answer is the translated text for the key, not the key itself.
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(actionSheetAnswerer, Page.ActionSheetSignalName, (page, arguments) =>
            {
                // The handler unsubscribes before answering, which makes the answer one-shot: a
                // later action sheet is left unanswered by this key.
                MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(actionSheetAnswerer, Page.ActionSheetSignalName);
                arguments.SetResult(Translator.GetString(buttonKey));
            });
        }

        /// <summary>
        /// Two lamps set up in the active zone; Manage → Groups → "+" adds a group, a tap on its row
        /// opens its devices, "+" → Individual devices adds both lamps.
        /// </summary>
        static async Task<(AppSession app, ManageGroupListPage groups, ManageGroupDeviceListPage members)> GroupOfTwoLampsAsync(bool configuration)
        {
            // The app starts with both simulated lamps on the radio before any zone exists.
            var app = await AppSession.StartAsync(new[] { Lamp1, Lamp2 });
            await app.AddZoneAsync("Home Mesh", "homepw", Row(Lamp1), Row(Lamp2));
            await app.TapAsync(app.Host.App.MainPage, "MenuManage_Tapped");
            await app.TapAsync(await WaitForPageAsync<ManagePage>(app), "MenuGroups_Tapped");
            var groups = await WaitForPageAsync<ManageGroupListPage>(app);

            await app.TapAsync(groups, "TbAdd_Clicked");
            var add = await WaitForPageAsync<ManageGroupAddPage>(app);
            // The view model is changed and its command run on the main thread, as a user's input
            // would be.
            await app.RunAsync(() =>
            {
                add.ViewModel.Name = "Hall";
                // The flag picks the group type: true gives "Configuration", false gives
                // "Control".
                add.ViewModel.GroupTypeString = configuration ? "Configuration" : "Control";
                add.ViewModel.AddGroupCommand.Execute(null);
            });
            // Confirms the alert that follows the add; the list page only reappears after it is
            // answered.
            await app.AnswerAlertAsync(true);
            await WaitForPageAsync<ManageGroupListPage>(app);

            // Single() fails unless the add produced exactly one group, so this tap also checks
            // that.
            await app.RunAsync(() => groups.FindByName<SfListView>("GroupListView").PlayTap(groups.ViewModel.Groups.Single()));
            var members = await WaitForPageAsync<ManageGroupDeviceListPage>(app);
            // The answer is registered before the "+" tap because that tap is what raises the
            // action sheet.
            AnswerNextActionSheet("ButtonIndividualDevices");
            await app.TapAsync(members, "TbAdd_Clicked");
            var deviceAdd = await WaitForPageAsync<ManageGroupDeviceAddPage>(app);
            foreach (var spec in new[] { Lamp1, Lamp2 })
            {
                // Selecting a device identifies it.
                await app.RunAsync(() => deviceAdd.FindByName<SfListView>("DeviceListView").PlayTap(deviceAdd.ViewModel.Devices.Single(x => x.DbModel.DeviceId == spec.DeviceId)));
                // Each lamp must be identified exactly once, with the popup closed, before the
                // next lamp is tapped.
                await app.WaitUntilAsync(() => SimulatedMeshRadio.Find(spec.DeviceId).IdentifyCount == 1 && !PopupNavigation.Instance.PopupStack.Any());
            }
            await app.TapAsync(deviceAdd, "ButtonAddDevices_Clicked");
            // Confirms the alert after adding the devices; the member list is awaited only after
            // that.
            await app.AnswerAlertAsync(true);
            await WaitForPageAsync<ManageGroupDeviceListPage>(app);
            return (app, groups, members);
        }

        /// <summary>
        /// Reads the only group in the database; Single() fails if there are zero groups or more
        /// than one.
        /// </summary>
        static ZdbGroup Group(AppSession app) => app.Host.App.DbContext.Groups.Single();

        [Fact]
        public async Task AddedGroupOfTwoLampsTakesAGroupLevelFromControl()
        {
            var (app, _, members) = await GroupOfTwoLampsAsync(false);
            // The session comes out of a tuple, so it is put into an await using here to be
            // disposed at the end of the test.
            await using var started = app;
            var address = await app.RunAsync(() => Group(app).MeshAddress);

            // Each lamp holds exactly one group address, the one the database gave the group, and
            // no other.
            Assert.All(new[] { Lamp1, Lamp2 }, spec => Assert.Equal(new[] { address }, SimulatedMeshRadio.Find(spec.DeviceId).Groups));
            Assert.Equal(2, await app.RunAsync(() => Group(app).GroupDevices.Count));
            // Names are sorted before comparing, so the order of the member list does not matter.
            Assert.Equal(new[] { "Lamp 11", "Lamp 12" }, await app.RunAsync(() => members.ViewModel.Devices.Select(x => x.Name).OrderBy(x => x).ToArray()));

            await app.TapAsync(app.Host.App.MainPage, "MenuControl_Tapped");
            var control = await WaitForPageAsync<ControlPage>(app);
            var groupTab = await app.RunAsync(() => control.Children.OfType<ControlGroupPage>().Single());
            await app.RunAsync(() => control.CurrentPage = groupTab);
            // Waits for both a mesh session and the loaded group list before tapping, since the
            // tap needs the group row and the popup sends over that session.
            await app.WaitUntilAsync(() => app.Host.App.MeshService.Session != null && groupTab.ViewModel.Groups?.Count == 1);
            await app.RunAsync(() => groupTab.FindByName<SfListView>("GroupListView").PlayTap(groupTab.ViewModel.Groups.Single()));
            await app.WaitUntilAsync(() => PopupNavigation.Instance.PopupStack.OfType<ControlPopupPage>().Any());
            await app.RunAsync(() =>
            {
                var popup = PopupNavigation.Instance.PopupStack.OfType<ControlPopupPage>().Single().ViewModel;
                // Override priority with level 40; the test then waits until both lamps report 40.
                popup.Priority = BsActionPriority.Override;
                popup.Level = 40;
                popup.SetCommand.Execute(null);
            });

            await app.WaitUntilAsync(() => SimulatedMeshRadio.Find(Lamp1.DeviceId).Level == 40 && SimulatedMeshRadio.Find(Lamp2.DeviceId).Level == 40);
        }

        [Fact]
        public async Task ConfiguringAConfigurationGroupPushesItsSettingToEveryMember()
        {
            var (app, groups, _) = await GroupOfTwoLampsAsync(true);
            await using var started = app;
            // Pops the member page to return to the group list, where the swipe actions live.
            await app.RunAsync(() => groups.Navigation.PopAsync());
            await WaitForPageAsync<ManageGroupListPage>(app);

            // Registered before the right swipe at the next line, which raises the action sheet
            // this answers.
            AnswerNextActionSheet("ButtonConfigure");
            await app.RunAsync(() => groups.FindByName<SfListView>("GroupListView").PlaySwipe(groups.ViewModel.Groups.Single(), SwipeDirection.Right));
            var configure = await WaitForPageAsync<ManageGroupConfigurePage>(app);
            // The configure page's values are written only after its view model reports
            // IsInitialized.
            await app.WaitUntilAsync(() => configure.ViewModel.IsInitialized);
            await app.RunAsync(() =>
            {
                // A new group enforces nothing until its switch is turned on.
                configure.ViewModel.IsLevelActiveEnforced = true;
                configure.ViewModel.LevelActive = 70;
            });
            // The apply tap raises a second action sheet, answered with "ButtonEnforceAll".
            AnswerNextActionSheet("ButtonEnforceAll");
            await app.TapAsync(configure, "TbApply_Clicked");

            await WaitForPageAsync<ManageGroupListPage>(app);
            // Each member lamp must now hold 70 in its LevelActive setting under the vendor
            // opcode.
            Assert.All(new[] { Lamp1, Lamp2 }, spec => Assert.Equal(70u, SimulatedMeshRadio.Find(spec.DeviceId).GetConfig(MeshOpcode.BS_VENDOR_ID, (byte)BsConfigType.LevelActive)));
            var name = await app.RunAsync(() => Group(app).Configurations.Single(x => x.Value == 70).Name);
            // The group's setting of 70 is also stored per device: two rows with the same name and
            // value, matching the two lamps.
            Assert.Equal(2, await app.RunAsync(() => app.Host.App.DbContext.DeviceConfigurations.Count(x => x.Name == name && x.Value == 70)));
        }

        [Fact]
        public async Task RemovingAMemberTakesTheGroupOffThatLampOnly()
        {
            var (app, _, members) = await GroupOfTwoLampsAsync(false);
            await using var started = app;
            var address = await app.RunAsync(() => Group(app).MeshAddress);

            // Runs the remove command directly on Lamp1's row, then confirms the alert it raises.
            await app.RunAsync(() => members.ViewModel.DeviceRemoveCommand.Execute(members.ViewModel.Devices.Single(x => x.DbModel.DeviceId == Lamp1.DeviceId)));
            await app.AnswerAlertAsync(true);

            await app.WaitUntilAsync(() => members.ViewModel.Devices.Count == 1);
            // Only the removed lamp loses the group; Lamp2 still holds the same address, and the
            // database keeps Lamp2 as the only member.
            Assert.Empty(SimulatedMeshRadio.Find(Lamp1.DeviceId).Groups);
            Assert.Equal(new[] { address }, SimulatedMeshRadio.Find(Lamp2.DeviceId).Groups);
            Assert.Equal(new[] { Lamp2.DeviceId }, await app.RunAsync(() => Group(app).GroupDevices.Select(x => x.DeviceId).ToArray()));
        }

        [Fact]
        public async Task DeletingTheGroupTakesItOffEveryMemberAndTheDatabase()
        {
            var (app, groups, _) = await GroupOfTwoLampsAsync(false);
            await using var started = app;
            // Back to the group list, where a right swipe offers Delete.
            await app.RunAsync(() => groups.Navigation.PopAsync());
            await WaitForPageAsync<ManageGroupListPage>(app);

            AnswerNextActionSheet("ButtonDelete");
            await app.RunAsync(() => groups.FindByName<SfListView>("GroupListView").PlaySwipe(groups.ViewModel.Groups.Single(), SwipeDirection.Right));
            await app.AnswerAlertAsync(true);

            await app.WaitUntilAsync(() => groups.ViewModel.IsEmpty);
            // Deletion must clear the group from both lamps and leave the GroupDevices table
            // empty.
            Assert.All(new[] { Lamp1, Lamp2 }, spec => Assert.Empty(SimulatedMeshRadio.Find(spec.DeviceId).Groups));
            Assert.Empty(await app.RunAsync(() => app.Host.App.DbContext.GroupDevices.ToList()));
        }
    }
}
