/*
 * End-to-end tests for the device configure page, run against simulated mesh nodes. Each test
 * starts an AppSession over SimulatedDeviceSpec nodes and stores matching ZdbDevice rows in a
 * zone. OpenPanelAsync then opens the configure page for the first device and expands one settings
 * panel. The test changes a panel value, directly or through a calibration popup or the copy page,
 * and taps Apply through ApplyAsync. It then checks that the value reached both the simulated node
 * and the app's DeviceConfigurations table. Spec and Row must agree on DeviceId and MeshAddress,
 * because the assertions look up nodes and rows by DeviceId.
 */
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
using Xamarin.CustomControls;
using Xamarin.Forms;
using Xunit;

namespace Syrivan.Tests.Jobs
{
    /// <summary>
    /// xUnit never runs tests of one collection in parallel. This class shares the collection name
    /// with the firmware tests because both use the static SimulatedMeshRadio calls.
    /// </summary>
    [Collection("SimulatedMeshRadio")]
    public class DeviceConfigureTests
    {
        /// <summary>
        /// Maps a simulated device kind to the ProfileId stored in its database row. Row throws
        /// KeyNotFoundException for any kind not listed here, and ApplyAsync relies on
        /// BatterySwitch having 0x1200.
        /// </summary>
        private static readonly Dictionary<string, ushort> Profiles = new Dictionary<string, ushort>
        {
            { "Lamp", 0x1000 }, { "LightInterface", 0x1100 }, { "DaliInterface", 0x1101 }, { "BatterySwitch", 0x1200 }
        };

        /// <summary>
        /// Derives DeviceId from the mesh address, so address 1 gives 0x00300001 and address 2
        /// gives 0x00300002. Every spec uses the same mesh name and password, and OpenPanelAsync
        /// creates the zone with them.
        /// </summary>
        private static SimulatedDeviceSpec Spec(string kind, ushort address) =>
            new SimulatedDeviceSpec { DeviceId = 0x00300000u + address, Kind = kind, MeshName = "Home Mesh", MeshPassword = "homepw", MeshAddress = address };

        /// <summary>
        /// Builds the database row with the same DeviceId and MeshAddress as the spec. The name
        /// joins kind and address, for example Lamp1, and the icon is Lamp for every kind.
        /// </summary>
        private static ZdbDevice Row(SimulatedDeviceSpec spec) =>
            new ZdbDevice { DeviceId = spec.DeviceId, Name = spec.Kind + spec.MeshAddress, Icon = "Lamp", MeshAddress = spec.MeshAddress, ProfileId = Profiles[spec.Kind] };

        /// <summary>
        /// Starts the app with these devices in the active zone, opens the configure page of the
        /// first as its "Configure" action does, and opens the panel of type T.
        /// </summary>
        private static async Task<(AppSession app, ManageDeviceConfigurePage page, T panel)> OpenPanelAsync<T>(params SimulatedDeviceSpec[] specs)
            where T : class, IManageDeviceConfigureTypeViewModel
        {
            var app = await AppSession.StartAsync(specs);
            // The zone gets the mesh credentials used by Spec and one row per spec. The page is
            // later bound to the zone's first device, while the BatterySwitch check below looks at
            // specs[0].
            var zone = await app.AddZoneAsync("Home Mesh", "homepw", specs.Select(Row).ToArray());
            await app.RunAsync(() => app.Host.App.MeshService.SetPersistentZone(zone));
            var page = await app.RunAsync(() => new ManageDeviceConfigurePage());
            await app.RunAsync(() =>
            {
                // The device is set on the view model before the page is pushed onto the MainPage
                // detail stack. The cast throws if MainPage is not a MainPage.
                page.ViewModel.DbModel = zone.Devices.First();
                return ((MainPage)app.Host.App.MainPage).Detail.Navigation.PushAsync(page);
            });
            // For a battery switch, an alert appears on opening and is answered with yes before
            // the wait for initialization. ApplyAsync answers a second alert for the same profile.
            if (specs[0].Kind == "BatterySwitch")
            {
                await app.AnswerAlertAsync(true);
            }
            await app.WaitUntilAsync(() => page.ViewModel.IsInitialized);
            // Finds the accordion item whose content is bound to a view model of type T. Single
            // throws when the page shows no such panel or more than one, so the test fails early.
            var item = await app.RunAsync(() => page.FindByName<AccordionView>("ConfigurationAccordionView").Children.OfType<AccordionItemView>()
                .Single(x => x.ItemContent.BindingContext is T));
            // Expands the item, then waits for the panel's IsLoaded flag before the panel is
            // handed to the caller.
            await app.RunAsync(() => { item.SimulateClick(); return 0; });
            var panel = (T)item.ItemContent.BindingContext;
            await app.WaitUntilAsync(() => panel.IsLoaded);
            return (app, page, panel);
        }

        /// <summary>
        /// Taps Apply and waits until the page has written, rebooted the device and closed.
        /// </summary>
        private static async Task ApplyAsync(AppSession app, ManageDeviceConfigurePage page)
        {
            // Invokes the page's TbApply_Clicked handler by name.
            await app.TapAsync(page, "TbApply_Clicked");
            // ProfileId 0x1200 is the BatterySwitch profile in Profiles. For that device, Apply
            // raises an alert that is answered with yes.
            if (await app.RunAsync(() => page.ViewModel.DbModel.ProfileId) == 0x1200)
            {
                await app.AnswerAlertAsync(true);
            }
            // The page counts as finished once it is no longer in the detail navigation stack. The
            // longer 30000 limit covers the write and the reboot.
            await app.WaitUntilAsync(() => !((MainPage)app.Host.App.MainPage).Detail.Navigation.NavigationStack.Contains(page), 30000);
        }

        private static async Task AssertConfigurationAsync(AppSession app, SimulatedDeviceSpec spec, ushort vendorId, byte type, string dbName, uint value)
        {
            // Checks the value in two places: on the simulated node under the vendor id and config
            // type, and in the DeviceConfigurations row named dbName for that device. Single fails
            // if that row is missing or duplicated.
            Assert.Equal(value, SimulatedMeshRadio.Find(spec.DeviceId).GetConfig(vendorId, type));
            Assert.Equal(value, await app.RunAsync(() => app.Host.App.DbContext.DeviceConfigurations.Single(x => x.DeviceId == spec.DeviceId && x.Name == dbName).Value));
        }

        /// <summary>
        /// Runs a single-setting test on one device at mesh address 1. It opens the panel of type
        /// T, applies change to it, taps Apply, then expects value on the node and in the database.
        /// </summary>
        private static async Task ChangeApplyAndCheckAsync<T>(string kind, Action<T> change, ushort vendorId, byte type, string dbName, uint value)
            where T : class, IManageDeviceConfigureTypeViewModel
        {
            var spec = Spec(kind, 1);
            var (app, page, panel) = await OpenPanelAsync<T>(spec);
            // await using disposes the app session even when an assertion below throws.
            await using (app)
            {
                await app.RunAsync(() => { change(panel); return 0; });
                await ApplyAsync(app, page);
                await AssertConfigurationAsync(app, spec, vendorId, type, dbName, value);
            }
        }

        [Fact]
        public Task BasePanelAppliesTheMaximumLevel() => ChangeApplyAndCheckAsync<ManageDeviceConfigureKmBaseViewModel>(
            "Lamp", panel => panel.LevelMaximum = 90, MeshOpcode.BS_VENDOR_ID, (byte)BsConfigType.LevelMaximum, "BsLevelMaximum", 90);

        [Fact]
        public Task LightPanelAppliesTheFadeInTime() => ChangeApplyAndCheckAsync<ManageDeviceConfigureKmLightViewModel>(
            "Lamp", panel => panel.FadeTimeIn = 20, MeshOpcode.LT_VENDOR_ID, (byte)LtConfigType.FadeTimeIn, "LtFadeTimeIn", 20);

        [Fact]
        public Task LightInterfacePanelAppliesTheFadeOutTime() => ChangeApplyAndCheckAsync<ManageDeviceConfigureKmLightInterfaceViewModel>(
            "LightInterface", panel => panel.FadeTimeOut = 30, MeshOpcode.LI_VENDOR_ID, (byte)LiConfigType.FadeTimeOut, "LiFadeTimeOut", 30);

        /// <summary>
        /// The expected 2002 equals the value set, so the millivolt value must pass through the
        /// panel, the node and the database unchanged.
        /// </summary>
        [Fact]
        public Task LightInterfacePanelKeepsTheMillivoltsOfTheOutputVoltage() => ChangeApplyAndCheckAsync<ManageDeviceConfigureKmLightInterfaceViewModel>(
            "LightInterface", panel => panel.OutputVoltage = 2002, MeshOpcode.LI_VENDOR_ID, (byte)LiConfigType.OutputVoltage, "LiOutputVoltage", 2002);

        [Fact]
        public Task DaliLightInterfacePanelAppliesTheFadeTime() => ChangeApplyAndCheckAsync<ManageDeviceConfigureKmDaliLightInterfaceViewModel>(
            "DaliInterface", panel => panel.FadeTime = 7, MeshOpcode.DL_VENDOR_ID, (byte)DlConfigType.FadeTime, "DlFadeTime", 7);

        /// <summary>
        /// Level3 is packed into the Levels1 word. The expected 40u &lt;&lt; 16 is 40 × 65536 =
        /// 2621440, so 40 sits in bits 16–23 and every other bit of that word is zero.
        /// </summary>
        [Fact]
        public Task SwitchPanelAppliesTheThirdLevel() => ChangeApplyAndCheckAsync<ManageDeviceConfigureKmSwitchViewModel>(
            "BatterySwitch", panel => panel.Level3 = 40, MeshOpcode.SW_VENDOR_ID, (byte)SwConfigType.Levels1, "SwLevels1", 40u << 16);

        /// <summary>
        /// The motion and luminance sensor panels are opened on a Lamp node, the same kind used for
        /// the base and light panels.
        /// </summary>
        [Fact]
        public Task MotionSensorPanelAppliesTheTime() => ChangeApplyAndCheckAsync<ManageDeviceConfigureKmMotionSensorViewModel>(
            "Lamp", panel => panel.Time = 120, MeshOpcode.MS_VENDOR_ID, (byte)MsConfigType.Time, "MsTime", 120);

        [Fact]
        public Task LuminanceSensorPanelAppliesTheHysteresis() => ChangeApplyAndCheckAsync<ManageDeviceConfigureKmLuminanceSensorViewModel>(
            "Lamp", panel => panel.Hysteresis = 15, MeshOpcode.LS_VENDOR_ID, (byte)LsConfigType.Hysteresis, "LsHysteresis", 15);

        [Fact]
        public async Task MotionSensorCalibrationSetsTheSensitivityTheSensorIsTestedWith()
        {
            var spec = Spec("Lamp", 1);
            // The test later expects this model to come back in the detect alert and in the node's
            // TestModel property.
            spec.SensorModel = 3;
            var (app, page, panel) = await OpenPanelAsync<ManageDeviceConfigureKmMotionSensorViewModel>(spec);
            await using (app)
            {
                var node = SimulatedMeshRadio.Find(spec.DeviceId);
                // Detect raises an alert whose text must mention PYD1788 for this sensor model;
                // the alert is answered with yes.
                await app.RunAsync(() => { panel.DetectCommand.Execute(null); return 0; });
                Assert.Contains("PYD1788", await app.AnswerAlertAsync(true));
                // Targets the sensor's own address, starts calibration and sends the node an
                // override level of 50. The steps after this can then show that testing leaves
                // that level unchanged.
                await app.RunAsync(() =>
                {
                    panel.Target = spec.MeshAddress;
                    panel.CalibrateCommand.Execute(null);
                    return app.Host.App.MeshService.Session.SendCommandAsync(new BsActionRequestCommand(spec.MeshAddress, BsActionPriority.Override, BsActionType.SetLevelUser, 50, 0, false));
                });
                // Calibration is running once TestEnabled is 1 and the override has reached level
                // 50. TestModel must then equal the model set above.
                await app.WaitUntilAsync(() => node.GetProperty(MeshOpcode.MS_VENDOR_ID, (byte)MsPropertyType.TestEnabled) == 1 && node.Level == 50);
                Assert.Equal(3u, node.GetProperty(MeshOpcode.MS_VENDOR_ID, (byte)MsPropertyType.TestModel));
                var popup = await app.RunAsync(() => PopupNavigation.Instance.PopupStack.OfType<ManageDeviceConfigureKmMotionSensorCalibrationPopupPage>().Single());

                // Test makes the node identify exactly once and leaves its level at 50.
                await app.RunAsync(() => { popup.ViewModel.TestCommand.Execute(null); return 0; });
                await app.WaitUntilAsync(() => node.IdentifyCount == 1);
                Assert.Equal(50, node.Level);

                // A sensitivity change in the popup is written live to the node's TestSensitivity
                // property, before Done is pressed.
                await app.RunAsync(() => { popup.ViewModel.Sensitivity = 500; return 0; });
                await app.WaitUntilAsync(() => node.GetProperty(MeshOpcode.MS_VENDOR_ID, (byte)MsPropertyType.TestSensitivity) == 500);
                // Done switches TestEnabled back to 0 and carries 500 into the panel, and Apply
                // then stores that value as MsSensitivity.
                await app.RunAsync(() => { popup.ViewModel.DoneCommand.Execute(null); return 0; });
                await app.WaitUntilAsync(() => node.GetProperty(MeshOpcode.MS_VENDOR_ID, (byte)MsPropertyType.TestEnabled) == 0 && panel.Sensitivity == 500);
                await ApplyAsync(app, page);

                await AssertConfigurationAsync(app, spec, MeshOpcode.MS_VENDOR_ID, (byte)MsConfigType.Sensitivity, "MsSensitivity", 500);
            }
        }

        [Fact]
        public async Task LuminanceCalibrationTakesTheReferenceTheSensorReadsAtTheControlLevel()
        {
            // The sensor is at mesh address 1 and its target lamp at address 2. The page opens on
            // the sensor because it is the first spec.
            var sensor = Spec("Lamp", 1);
            var target = Spec("Lamp", 2);
            var (app, page, panel) = await OpenPanelAsync<ManageDeviceConfigureKmLuminanceSensorViewModel>(sensor, target);
            await using (app)
            {
                // The user picks the lamp the sensor watches as the panel's target and calibrates before Save.
                await app.RunAsync(() => { panel.Target = target.MeshAddress; return 0; });

                // Calibrating at control level 60 and then at 10 must give a higher reference for
                // the brighter level. The second calibration replaces the first, so the applied
                // reference must equal dim.
                var bright = await CalibrateLuminanceAsync(app, panel, SimulatedMeshRadio.Find(target.DeviceId), 60);
                var dim = await CalibrateLuminanceAsync(app, panel, SimulatedMeshRadio.Find(target.DeviceId), 10);
                Assert.True(bright > dim, $"{bright} > {dim}");
                await ApplyAsync(app, page);

                await AssertConfigurationAsync(app, sensor, MeshOpcode.LS_VENDOR_ID, (byte)LsConfigType.Reference, "LsReference", dim);
            }
        }

        /// <summary>
        /// Calibrate → the control level on the slider → Calibrate in the popup → Done; the panel's new reference.
        /// </summary>
        private static async Task<uint> CalibrateLuminanceAsync(AppSession app, ManageDeviceConfigureKmLuminanceSensorViewModel panel, SimulatedMeshNode target, byte level)
        {
            await app.RunAsync(() => { panel.CalibrateCommand.Execute(null); return 0; });
            // Calibrate opens the popup and brings the target lamp to level 100; both are awaited
            // before the control level is changed.
            await app.WaitUntilAsync(() => PopupNavigation.Instance.PopupStack.OfType<ManageDeviceConfigureKmLuminanceSensorCalibrationPopupPage>().Any() && target.Level == 100);
            var popup = await app.RunAsync(() => PopupNavigation.Instance.PopupStack.OfType<ManageDeviceConfigureKmLuminanceSensorCalibrationPopupPage>().Single());
            // Setting ControlLevel moves the target lamp, and calibration starts only after the
            // lamp reports that level.
            await app.RunAsync(() => { popup.ViewModel.ControlLevel = level; return 0; });
            await app.WaitUntilAsync(() => target.Level == level);
            await app.RunAsync(() => { popup.ViewModel.CalibrateCommand.Execute(null); return 0; });
            // Done is pressed only once the popup's CanExecuteDone allows it.
            await app.WaitUntilAsync(() => popup.ViewModel.CanExecuteDone);
            await app.RunAsync(() => { popup.ViewModel.DoneCommand.Execute(null); return 0; });
            // The value is read after the popup has closed and the panel's Reference matches the
            // text the popup showed, so it is the reference Done handed over.
            await app.WaitUntilAsync(() => !PopupNavigation.Instance.PopupStack.Contains(popup) && panel.Reference.ToString() == popup.ViewModel.ReferenceValueText);
            return panel.Reference;
        }

        [Fact]
        public async Task CopyToAGroupWritesTheSettingToItsMembers()
        {
            // The source lamp at address 1 owns the page; the member lamp at address 2 only joins
            // the group.
            var source = Spec("Lamp", 1);
            var member = Spec("Lamp", 2);
            var (app, page, panel) = await OpenPanelAsync<ManageDeviceConfigureKmLightViewModel>(source, member);
            await using (app)
            {
                // Adds to the active zone a group with mesh address 0x8001 whose only member is
                // the second lamp, and saves it so the group selection can list it.
                var group = await app.RunAsync(() =>
                {
                    var device = app.Host.App.ActiveZone.Devices.Single(x => x.DeviceId == member.DeviceId);
                    var hall = new ZdbGroup { GroupId = Guid.NewGuid(), Name = "Hall", Icon = "Hall", MeshAddress = 0x8001, Zone = app.Host.App.ActiveZone, GroupDevices = new List<ZdbGroupDevice>() };
                    hall.GroupDevices.Add(new ZdbGroupDevice { Group = hall, Device = device });
                    app.Host.App.DbContext.Groups.Add(hall);
                    app.Host.App.DbContext.SaveChanges();
                    return hall;
                });
                // The node must also hold the membership. The app sends a group add command, and
                // the test waits until the simulated node lists the group address.
                await app.RunAsync(() => app.Host.App.MeshService.Session.SendCommandAsync(new BsGroupConfigRequestCommand(member.MeshAddress, BsGroupConfigOperation.Add, group.MeshAddress)));
                await app.WaitUntilAsync(() => SimulatedMeshRadio.Find(member.DeviceId).Groups.Contains(group.MeshAddress));
                // The copy flow shows an action sheet through MessagingCenter, and this handler
                // picks the translated ButtonGroup option. MessagingCenter keeps the subscription
                // beyond this test, so finally removes it.
                MessagingCenter.Subscribe<Application, ActionSheetViewModel>(this, "DisplayActionSheet", (sender, sheet) => sheet.OnCompleted(Translator.GetString("ButtonGroup")));
                try
                {
                    // FadeTimeIn is changed on the panel but never applied, so only the copy can
                    // write 25 anywhere.
                    await app.RunAsync(() => { panel.FadeTimeIn = 25; return 0; });
                    await app.TapAsync(page, "TbCopy_Clicked");
                    // Copy pushes ManageDeviceConfigureCopyPage, which must be the top page before
                    // it is read as the current page.
                    await app.WaitUntilAsync(() => ((MainPage)app.Host.App.MainPage).Detail.Navigation.NavigationStack.Last() is ManageDeviceConfigureCopyPage, 30000);
                    var copyPage = (ManageDeviceConfigureCopyPage)await app.CurrentPageAsync();
                    // Only the LtFadeTimeIn setting is ticked; Single fails if the copy page lists
                    // it zero times or more than once.
                    await app.RunAsync(() => copyPage.ViewModel.Configurations.Single(x => x.Model.DbName == "LtFadeTimeIn").Selected = true);

                    await app.TapAsync(copyPage, "TbApply_Clicked");
                    await app.WaitUntilAsync(() => PopupNavigation.Instance.PopupStack.OfType<GroupSelectPopupPage>().Any());
                    await app.RunAsync(() =>
                    {
                        var list = PopupNavigation.Instance.PopupStack.OfType<GroupSelectPopupPage>().Single().FindByName<SfListView>("GroupListView");
                        // Taps the list row bound to the created group. The untyped items source
                        // is enumerated and cast to its item view models.
                        list.PlayTap(((System.Collections.IEnumerable)list.ItemsSource).Cast<GroupSelectPopupItemViewModel>().Single(x => x.DbModel == group));
                        return 0;
                    });
                    // Confirms the copy. The next alert, shown once the member holds 25, must be
                    // the success message.
                    await app.AnswerAlertAsync(true);
                    await app.WaitUntilAsync(() => SimulatedMeshRadio.Find(member.DeviceId).GetConfig(MeshOpcode.LT_VENDOR_ID, (byte)LtConfigType.FadeTimeIn) == 25, 30000);
                    Assert.Equal(Translator.GetString("AlertMessageConfigurationCopyCompletedSuccessfully"), await app.AnswerAlertAsync(true));

                    // The source node keeps 0, so the copy wrote only the group's members and not
                    // the device whose page it came from.
                    Assert.Equal(0u, SimulatedMeshRadio.Find(source.DeviceId).GetConfig(MeshOpcode.LT_VENDOR_ID, (byte)LtConfigType.FadeTimeIn));
                    // The member's DeviceConfigurations row is updated as well as its node.
                    Assert.Equal(25u, await app.RunAsync(() => app.Host.App.DbContext.DeviceConfigurations.Single(x => x.DeviceId == member.DeviceId && x.Name == "LtFadeTimeIn").Value));
                }
                finally
                {
                    MessagingCenter.Unsubscribe<Application, ActionSheetViewModel>(this, "DisplayActionSheet");
                }
            }
        }
    }
}
