/*
 * Each test starts the app on a new database with both lamps in the chosen zone (StartAsync),
 * signs in and opens the Scenes list (OpenSceneListAsync). It then adds scenes or schedules
 * through AddAsync and their members through AddMemberAsync. Action sheets are answered by a
 * subscription made in the constructor, which replies with whatever actionSheetAnswer holds at
 * that moment. Helpers set that field just before the step that raises a sheet, and Dispose
 * removes the subscription. The tests check the database rows, the view models and the config
 * values and levels reported by the simulated lamps.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Plugin.BLE.Simulation;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Syncfusion.ListView.XForms;
using Syrivan.BradeFen;
using Syrivan.BradeFen.Command;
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
    /// Manage → Scenes with two simulated lamps: scenes and schedules, their members and levels.
    /// </summary>
    [Collection("SimulatedMeshRadio")]
    public class SceneScheduleTests : IDisposable
    {
        /// <summary>
        /// The lamps are at mesh addresses 1 and 2, so StartAsync names them "Lamp 1" and "Lamp 2".
        /// </summary>
        private static readonly SimulatedDeviceSpec[] Lamps =
        {
            new SimulatedDeviceSpec { DeviceId = 0x00300001, MeshName = "Home Mesh", MeshPassword = "homepw", MeshAddress = 1 },
            new SimulatedDeviceSpec { DeviceId = 0x00300002, MeshName = "Home Mesh", MeshPassword = "homepw", MeshAddress = 2 }
        };

        /// <summary>
        /// The reply the next action sheet gets; it stays null until a helper sets it.
        /// </summary>
        private string actionSheetAnswer;

        /// <summary>
        /// xUnit creates a new instance for every test, so each test subscribes with its own
        /// instance and field.
        /// </summary>
        public SceneScheduleTests()
        {
            // The phone shows the action sheet; here the user's choice answers it.
            MessagingCenter.Subscribe<Page, Xamarin.Forms.Internals.ActionSheetArguments>(this, Page.ActionSheetSignalName, (page, sheet) => sheet.SetResult(actionSheetAnswer));
        }

        /// <summary>
        /// Removes this instance's subscription so that it cannot answer action sheets after its
        /// test has ended.
        /// </summary>
        public void Dispose()
        {
            MessagingCenter.Unsubscribe<Page, Xamarin.Forms.Internals.ActionSheetArguments>(this, Page.ActionSheetSignalName);
        }

        [Fact]
        public async Task SceneWithTwoMembersAtTwoLevelsSetsEachLampToItsLevelWhenActivated()
        {
            await using var app = await StartAsync();
            var list = await OpenSceneListAsync(app);
            await AddAsync(app, list, viewModel => viewModel.AddSceneCommand, "Evening");
            var scene = await app.RunAsync(() => list.ViewModel.Scenes.Single());
            // Tapping the scene row opens its configure page.
            await PlayAsync(app, () => list.FindByName<SfListView>("SceneListView").PlayTap(scene));
            await app.WaitUntilAsync(() => app.ShownPage is ManageSceneConfigurePage);
            var configure = (ManageSceneConfigurePage)await app.CurrentPageAsync();

            // Two members at different levels: the first lamp at 30 and the second at 70.
            await AddMemberAsync<ManageSceneLevelPopupPage>(app, configure.ViewModel.AddCommand, Lamps[0].DeviceId, 30);
            await AddMemberAsync<ManageSceneLevelPopupPage>(app, configure.ViewModel.AddCommand, Lamps[1].DeviceId, 70);
            await PlayAsync(app, () => configure.ViewModel.PreviewCommand.Execute(null));
            // The first alert confirms the preview; the second, after both lamps reach their
            // levels, closes it.
            await app.AnswerAlertAsync(true);
            await app.WaitUntilAsync(() => SimulatedMeshRadio.Find(Lamps[0].DeviceId).Level == 30 && SimulatedMeshRadio.Find(Lamps[1].DeviceId).Level == 70);
            await app.AnswerAlertAsync(true);

            // Ordering by device id lines up the stored levels with the lamps: 30 for the first,
            // 70 for the second.
            Assert.Equal(new byte[] { 30, 70 }, await app.RunAsync(() => app.Host.App.DbContext.SceneDevices.OrderBy(x => x.DeviceId).Select(x => x.Level).ToArray()));
            Assert.Equal(new[] { "Lamp 1", "Lamp 2" }, await app.RunAsync(() => configure.ViewModel.Configurations.Select(x => x.Name).OrderBy(x => x).ToArray()));
        }

        [Fact]
        public async Task ScheduleIsAddedWithItsAlarmAndItsMemberLevelGoesToTheLampAndIsPreviewed()
        {
            await using var app = await StartAsync();
            var list = await OpenSceneListAsync(app);
            // Schedule fills in the alarm date, alarm time and duration before returning the
            // add-schedule command.
            await AddAsync(app, list, Schedule, "Morning");
            var schedule = await app.RunAsync(() => list.ViewModel.Schedules.Single());
            await PlayAsync(app, () => list.FindByName<SfListView>("ScheduleListView").PlayTap(schedule));
            await app.WaitUntilAsync(() => app.ShownPage is ManageScheduleConfigurePage);
            var configure = (ManageScheduleConfigurePage)await app.CurrentPageAsync();

            await AddMemberAsync<ManageScheduleLevelPopupPage>(app, configure.ViewModel.AddCommand, Lamps[0].DeviceId, 40);
            var member = await app.RunAsync(() => configure.ViewModel.Configurations.Single());
            // Tapping the existing member reopens its level popup, so the level can be changed
            // from 40 to 55.
            await PlayAsync(app, () => configure.FindByName<SfListView>("ConfigurationListView").PlayTap(member));
            await SetLevelAsync<ManageScheduleLevelPopupPage>(app, 55);
            await app.WaitUntilAsync(() => configure.ViewModel.Configurations.Single().Level == 55);

            var row = await app.RunAsync(() => app.Host.App.DbContext.Schedules.Single());
            // The stored row holds tomorrow's date, 07:30 and duration 90, the values Schedule
            // set.
            Assert.Equal((DateTime.Today.AddDays(1), new TimeSpan(7, 30, 0), (ushort)90), (row.ScheduleAlarmDate, row.ScheduleAlarmTime, row.ScheduleTime));
            Assert.Equal((byte)55, await app.RunAsync(() => app.Host.App.DbContext.ScheduleDevices.Single().Level));
            // The member lamp reports 55 as its ScheduleLevelMin, while the lamp outside the
            // schedule reports 240.
            Assert.Equal(55u, SimulatedMeshRadio.Find(Lamps[0].DeviceId).GetConfig(MeshOpcode.BS_VENDOR_ID, (byte)BsConfigType.ScheduleLevelMin));
            Assert.Equal(240u, SimulatedMeshRadio.Find(Lamps[1].DeviceId).GetConfig(MeshOpcode.BS_VENDOR_ID, (byte)BsConfigType.ScheduleLevelMin));

            // Preview: the member goes to its schedule level, the other lamp keeps its own; OK hands both back to automatic.
            await app.RunAsync(() => app.Host.App.MeshService.Session.SendCommandAsync(new BsActionRequestCommand(Lamps[1].MeshAddress, BsActionPriority.Override, BsActionType.SetLevelUser, 20, 0, false)));
            // The second lamp is first set to 20 with Override priority, so the preview can show
            // it keeps its own level.
            await app.WaitUntilAsync(() => SimulatedMeshRadio.Find(Lamps[1].DeviceId).Level == 20);
            await PlayAsync(app, () => configure.ViewModel.PreviewCommand.Execute(null));
            await app.AnswerAlertAsync(true);
            await app.WaitUntilAsync(() => SimulatedMeshRadio.Find(Lamps[0].DeviceId).Level == 55);
            Assert.Equal(20, SimulatedMeshRadio.Find(Lamps[1].DeviceId).Level);
            await app.AnswerAlertAsync(true);
            // After OK, every simulated node is back at Autonomous priority.
            await app.WaitUntilAsync(() => SimulatedMeshRadio.Nodes.All(x => x.Priority == (byte)BsActionPriority.Autonomous));
        }

        [Fact]
        public async Task ScheduleAddedInAdvancedModeWithItsNumberUntouchedIsScheduleOne()
        {
            await using var app = await StartAsync();
            // Advanced mode is switched on before the list opens; the schedule number is then left
            // as the page sets it.
            await app.RunAsync(() => SettingsStorageService.IsAdvancedMode = true);
            var list = await OpenSceneListAsync(app);
            await AddAsync(app, list, Schedule, "Morning");

            Assert.Equal((byte)1, await app.RunAsync(() => app.Host.App.DbContext.Schedules.Single().ScheduleNumber));
        }

        [Fact]
        public async Task DeletedSceneAndScheduleAreClearedFromTheLampsAndTheDatabase()
        {
            await using var app = await StartAsync();
            var list = await OpenSceneListAsync(app);
            await AddAsync(app, list, viewModel => viewModel.AddSceneCommand, "Evening");
            await AddAsync(app, list, Schedule, "Morning");
            var scene = await app.RunAsync(() => list.ViewModel.Scenes.Single());
            await PlayAsync(app, () => list.FindByName<SfListView>("SceneListView").PlayTap(scene));
            await app.WaitUntilAsync(() => app.ShownPage is ManageSceneConfigurePage);
            var configure = (ManageSceneConfigurePage)await app.CurrentPageAsync();
            await AddMemberAsync<ManageSceneLevelPopupPage>(app, configure.ViewModel.AddCommand, Lamps[0].DeviceId, 30);
            // Pops the configure page and waits for the list before deleting.
            await app.RunAsync(() => configure.Navigation.PopAsync());
            await app.WaitUntilAsync(() => app.ShownPage == list);

            // The item is boxed as object so DeleteAsync can look for it in both the scene list
            // and the schedule list.
            await DeleteAsync(app, list, "SceneListView", await app.RunAsync(() => (object)list.ViewModel.Scenes.Single()));
            await DeleteAsync(app, list, "ScheduleListView", await app.RunAsync(() => (object)list.ViewModel.Schedules.Single()));

            var db = app.Host.App.DbContext;
            // The three counts cannot be negative, so a sum of 0 means each table is empty.
            Assert.Equal(0, await app.RunAsync(() => db.Scenes.Count() + db.SceneDevices.Count() + db.Schedules.Count()));
            // After deletion, the former scene member reports 240 as its SceneLevelMin.
            Assert.Equal(240u, SimulatedMeshRadio.Find(Lamps[0].DeviceId).GetConfig(MeshOpcode.BS_VENDOR_ID, (byte)BsConfigType.SceneLevelMin));
            Assert.True(await app.RunAsync(() => list.ViewModel.IsEmpty));
        }

        /// <summary>
        /// The app on a new database with both lamps set up in the active zone and its mesh chosen.
        /// </summary>
        private static async Task<AppSession> StartAsync()
        {
            // Starts the app with both lamps on the radio, adds a zone with a matching database
            // row for each, and makes that zone persistent so the mesh service uses it.
            var app = await AppSession.StartAsync(Lamps);
            var zone = await app.AddZoneAsync("Home Mesh", "homepw", Lamps.Select(x => new ZdbDevice
            {
                DeviceId = x.DeviceId, Name = "Lamp " + x.MeshAddress, Icon = "Lamp", MeshAddress = x.MeshAddress, ProfileId = 0x1000
            }).ToArray());
            await app.RunAsync(() => app.Host.App.MeshService.SetPersistentZone(zone));
            return app;
        }

        private static async Task<ManageSceneListPage> OpenSceneListAsync(AppSession app)
        {
            await app.TapAsync(app.Host.App.MainPage, "MenuManage_Tapped");
            var manage = (ManagePage)await app.CurrentPageAsync();
            // Signs in on the Manage page before opening Scenes.
            await PlayAsync(app, () => manage.ViewModel.SignInCommand.Execute(null));
            await app.TapAsync(manage, "MenuScenes_Tapped");
            await app.WaitUntilAsync(() => app.ShownPage is ManageSceneListPage);
            var list = (ManageSceneListPage)await app.CurrentPageAsync();
            return list;
        }

        /// <summary>
        /// Toolbar "+", the name typed, the add button; back on the list once the success alert is answered.
        /// </summary>
        private static async Task AddAsync(AppSession app, ManageSceneListPage list, Func<ManageSceneAddViewModel, Command> button, string name)
        {
            // AddAsync, step by step: the toolbar "+" tap, then a wait for the add page.
            await app.TapAsync(list, "TbAdd_Clicked");
            await app.WaitUntilAsync(() => app.ShownPage is ManageSceneAddPage);
            var add = (ManageSceneAddViewModel)(await app.CurrentPageAsync()).BindingContext;
            await PlayAsync(app, () =>
            {
                add.Name = name;
                // The button selector can also set extra fields, as Schedule does, before it
                // returns the command to run.
                button(add).Execute(null);
            });
            // The success alert's text must contain the new name; it is answered before waiting
            // for the list.
            Assert.Contains(name, await app.AnswerAlertAsync(true));
            await app.WaitUntilAsync(() => app.ShownPage == list);
        }

        /// <summary>
        /// Toolbar "+" → Device → the lamp → its level.
        /// </summary>
        private async Task AddMemberAsync<TLevelPopup>(AppSession app, Command add, uint deviceId, byte level) where TLevelPopup : PopupPage
        {
            // The action sheet raised by the add command is answered with "Device".
            actionSheetAnswer = Translator.GetString("ButtonDevice");
            // Records the database save count so the end of this method can wait for at least one
            // more save.
            var count = await app.RunAsync(() => app.Host.App.DbContext.SaveCount);
            await PlayAsync(app, () => add.Execute(null));
            var select = (DeviceSelectPopupViewModel)(await PopupAsync<DeviceSelectPopupPage>(app)).BindingContext;
            await PlayAsync(app, () => select.TapCommand.Execute(select.Devices.Single(x => x.DbModel.DeviceId == deviceId)));
            await SetLevelAsync<TLevelPopup>(app, level);
            // Returns only once the database has saved again, so the new member is stored before
            // the test goes on.
            await app.WaitUntilAsync(() => app.Host.App.DbContext.SaveCount > count);
        }

        private static async Task SetLevelAsync<TLevelPopup>(AppSession app, byte level) where TLevelPopup : PopupPage
        {
            var popup = await PopupAsync<TLevelPopup>(app);
            await PlayAsync(app, () =>
            {
                // dynamic lets one method drive both the scene and the schedule level popups,
                // whose view models differ in type but both have Level and SetCommand.
                dynamic viewModel = popup.BindingContext;
                viewModel.Level = level;
                ((Command)viewModel.SetCommand).Execute(null);
            });
        }

        /// <summary>
        /// Left swipe → Delete → Yes; done once the row has left the list.
        /// </summary>
        private async Task DeleteAsync(AppSession app, ManageSceneListPage list, string listView, object item)
        {
            // The left swipe raises the action sheet, answered with "Delete", and then a confirm
            // alert.
            actionSheetAnswer = Translator.GetString("ButtonDelete");
            await PlayAsync(app, () => list.FindByName<SfListView>(listView).PlaySwipe(item, Syncfusion.ListView.XForms.SwipeDirection.Left));
            await app.AnswerAlertAsync(true);
            // The helper finishes once the item is in neither list, whichever list it came from.
            await app.WaitUntilAsync(() => !list.ViewModel.Scenes.Contains(item) && !list.ViewModel.Schedules.Contains(item));
        }

        /// <summary>
        /// Runs what the user's tap runs, on the main thread.
        /// </summary>
        private static Task PlayAsync(AppSession app, Action action) => app.RunAsync(action);

        /// <summary>
        /// Used as the button selector for AddAsync: tomorrow at 07:30 with duration 90.
        /// </summary>
        private static Command Schedule(ManageSceneAddViewModel viewModel)
        {
            viewModel.AlarmDate = DateTime.Today.AddDays(1);
            viewModel.AlarmTime = new TimeSpan(7, 30, 0);
            viewModel.Time = 90;
            return viewModel.AddScheduleCommand;
        }

        private static async Task<T> PopupAsync<T>(AppSession app) where T : PopupPage
        {
            // Waits for a popup of type T and returns the last one on the stack, the most recently
            // pushed.
            await app.WaitUntilAsync(() => PopupNavigation.Instance.PopupStack.OfType<T>().Any());
            return await app.RunAsync(() => PopupNavigation.Instance.PopupStack.OfType<T>().Last());
        }
    }
}
