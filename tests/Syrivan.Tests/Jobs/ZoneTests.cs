using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Plugin.BLE.Simulation;
using Rg.Plugins.Popup.Services;
using Syncfusion.ListView.XForms;
using Syrivan.Smart.Localization;
using Syrivan.Smart.Services;
using Syrivan.Smart.Views;
using Syrivan.Zdb.Models;
using Xamarin.Forms;
using Xunit;
using ZXing.Net.Mobile.Forms;

namespace Syrivan.Tests.Jobs
{
    [Collection("SimulatedMeshRadio")]
    public class ZoneTests
    {
        private static readonly SimulatedDeviceSpec Lamp = new SimulatedDeviceSpec { DeviceId = 0x00200001, Kind = "Lamp", MeshName = "Home Mesh", MeshPassword = "homepw", MeshAddress = 1, Rssi = -50 };

        private static ZdbDevice LampRow() => new ZdbDevice { DeviceId = Lamp.DeviceId, Name = "Lamp", Icon = "Lamp", MeshAddress = 1, ProfileId = 0x1000 };

        private static Task RunAsync(AppSession app, Action action) => app.RunAsync(action);

        /// <summary>
        /// Opens Zones from the menu and waits for the list to load its zones.
        /// </summary>
        private static async Task<ZoneListPage> OpenZoneListAsync(AppSession app)
        {
            await app.TapAsync(app.Host.App.MainPage, "MenuZone_Tapped");
            await app.WaitUntilAsync(() => app.ShownPage is ZoneListPage page && page.ViewModel.Zones != null);
            return (ZoneListPage)await app.CurrentPageAsync();
        }

        /// <summary>
        /// Swipes the zone's row left and picks the action sheet's button, as the user does.
        /// </summary>
        private static Task SwipeAsync(AppSession app, ZoneListPage list, string zoneName, string buttonKey) =>
            app.ChooseAsync(buttonKey, () => RunAsync(app, () => list.FindByName<SfListView>("ZoneListView").PlaySwipe(list.ViewModel.Zones.Single(zone => zone.Name == zoneName), Syncfusion.ListView.XForms.SwipeDirection.Left)));

        private static async Task EnterPasswordAsync(AppSession app, string password, string confirmation = null)
        {
            await app.WaitUntilAsync(() => PopupNavigation.Instance.PopupStack.OfType<PasswordInputPopupPage>().Any());
            await RunAsync(app, () =>
            {
                var viewModel = PopupNavigation.Instance.PopupStack.OfType<PasswordInputPopupPage>().Last().ViewModel;
                viewModel.Password = password;
                viewModel.PasswordConfirm = confirmation;
                viewModel.DoneCommand.Execute(null);
            });
        }

        private static async Task<ZoneAddPage> OpenZoneAddAsync(AppSession app, string name)
        {
            var list = (ZoneListPage)await app.CurrentPageAsync();
            await app.TapAsync(list, "TbAdd_Clicked");
            await app.WaitUntilAsync(() => app.ShownPage is ZoneAddPage);
            var add = (ZoneAddPage)await app.CurrentPageAsync();
            await RunAsync(app, () => { add.ViewModel.Name = name; add.ViewModel.Location = "Berlin"; add.ViewModel.MeshPassword = "meshpw"; });
            return add;
        }

        [Fact]
        public async Task AddedZoneKeepsItsNetworkAndHashedManagerPasswordAfterAnInvalidNetworkNameIsRefused()
        {
            await using var app = await AppSession.StartAsync(new SimulatedDeviceSpec[0]);
            var add = await OpenZoneAddAsync(app, "Office");
            await RunAsync(app, () => add.ViewModel.InputPasswordCommand.Execute(null));
            await EnterPasswordAsync(app, "secret", "secret");
            await app.WaitUntilAsync(() => add.ViewModel.ManagerPassword != null);

            await RunAsync(app, () => { add.ViewModel.MeshName = "Office-1"; add.ViewModel.AddZoneCommand.Execute(null); });
            Assert.Equal(Translator.GetFormattedString("AlertMessageMustConsistOfOnlyAlphanumericCharacters", Translator.GetString("FieldNetworkName")), await app.AnswerAlertAsync(true));
            Assert.Empty(await app.RunAsync(() => app.Host.App.DbContext.Zones.ToList()));
            await RunAsync(app, () => { add.ViewModel.MeshName = "Office 1"; add.ViewModel.AddZoneCommand.Execute(null); });
            await app.AnswerAlertAsync(true);

            await app.WaitUntilAsync(() => app.ShownPage is ZoneListPage page && page.ViewModel.Zones?.Count == 1);
            var zone = await app.RunAsync(() => app.Host.App.DbContext.Zones.Single());
            Assert.Equal(("Office", "Berlin", "Office 1", "meshpw"), (zone.Name, zone.Location, zone.MeshName, zone.MeshPassword));
            Assert.Equal(Convert.FromBase64String(add.ViewModel.MeshLtk), zone.MeshLtk);
            Assert.Equal(16, zone.MeshLtk.Length);
            Assert.True(PasswordHashService.Verify("secret", zone.ManagerPasswordHash));
        }

        [Fact]
        public async Task ZoneWithoutManagerPasswordIsAddedOnlyAfterConfirmation()
        {
            await using var app = await AppSession.StartAsync(new SimulatedDeviceSpec[0]);
            var add = await OpenZoneAddAsync(app, "A shop with a very long name");

            await RunAsync(app, () => add.ViewModel.AddZoneCommand.Execute(null));
            Assert.Equal(Translator.GetString("AlertMessageConfirmProceedWithoutSettingManagerPassword"), await app.AnswerAlertAsync(false));
            Assert.Empty(await app.RunAsync(() => app.Host.App.DbContext.Zones.ToList()));
            await RunAsync(app, () => add.ViewModel.AddZoneCommand.Execute(null));
            await app.AnswerAlertAsync(true);
            await app.AnswerAlertAsync(true);

            await app.WaitUntilAsync(() => app.ShownPage is ZoneListPage);
            var zone = await app.RunAsync(() => app.Host.App.DbContext.Zones.Single());
            Assert.Equal("A shop with a ve", zone.MeshName);
            Assert.Null(zone.ManagerPasswordHash);
        }

        [Fact]
        public async Task WrongCurrentManagerPasswordKeepsItWhenTheZoneIsEdited()
        {
            await using var app = await AppSession.StartAsync(new SimulatedDeviceSpec[0]);
            var zone = await app.AddZoneAsync("Home Mesh", "homepw");
            await RunAsync(app, () => { zone.ManagerPasswordHash = PasswordHashService.Hash("secret"); app.Host.App.DbContext.SaveChanges(); });
            var list = await OpenZoneListAsync(app);
            await SwipeAsync(app, list, "Home Mesh", "ButtonEdit");
            await app.WaitUntilAsync(() => app.ShownPage is ZoneEditPage);
            var edit = (ZoneEditPage)await app.CurrentPageAsync();

            await RunAsync(app, () => edit.ViewModel.InputPasswordCommand.Execute(null));
            await EnterPasswordAsync(app, "wrong");
            Assert.Equal(Translator.GetString("AlertMessageIncorrectPassword"), await app.AnswerAlertAsync(true));
            Assert.False(await app.RunAsync(() => PopupNavigation.Instance.PopupStack.OfType<PasswordInputPopupPage>().Any()));
            await RunAsync(app, () => { edit.ViewModel.Name = "Home"; edit.ViewModel.UpdateZoneCommand.Execute(null); });
            await app.AnswerAlertAsync(true);

            await app.WaitUntilAsync(() => app.ShownPage is ZoneListPage);
            var stored = await app.RunAsync(() => app.Host.App.DbContext.Zones.AsNoTracking().Single());
            Assert.Equal("Home", stored.Name);
            Assert.True(PasswordHashService.Verify("secret", stored.ManagerPasswordHash));
        }

        [Fact]
        public async Task SelectedZoneIsListedByItsSignalAndIsActiveAfterARestart()
        {
            var app = await AppSession.StartAsync(new[] { Lamp });
            var home = await app.AddZoneAsync("Home Mesh", "homepw", LampRow());
            await app.AddZoneAsync("Away Mesh", "awaypw");
            await RunAsync(app, () => app.Host.App.ActiveZoneManagerPassword = "cached");
            var list = await OpenZoneListAsync(app);
            var rows = list.FindByName<SfListView>("ZoneListView").DataSource;
            await app.WaitUntilAsync(() => list.ViewModel.Zones.Any(zone => zone.Rssi == -50));
            Assert.Equal(new[] { "Home Mesh", "Away Mesh" }, await app.RunAsync(() => rows.Groups.Single().Items.Cast<Smart.ViewModels.ZoneListItemViewModel>().Select(zone => zone.Name).ToArray()));

            await RunAsync(app, () => list.FindByName<SfListView>("ZoneListView").PlayTap(list.ViewModel.Zones.Single(zone => zone.Name == "Home Mesh")));
            await app.WaitUntilAsync(() => app.ShownPage is ControlPage);
            Assert.Null(await app.RunAsync(() => app.Host.App.ActiveZoneManagerPassword));
            await using var restarted = await app.RestartAsync();

            Assert.Equal(home.ZoneId, await restarted.RunAsync(() => restarted.Host.App.ActiveZone.ZoneId));
            Assert.IsType<ControlPage>(await restarted.CurrentPageAsync());
        }

        [Fact]
        public async Task DeletedZoneLeavesTheDatabaseWithItsDevices()
        {
            await using var app = await AppSession.StartAsync(new[] { Lamp });
            await app.AddZoneAsync("Home Mesh", "homepw", LampRow());
            var list = await OpenZoneListAsync(app);

            await SwipeAsync(app, list, "Home Mesh", "ButtonDelete");
            await app.AnswerAlertAsync(true);

            await app.WaitUntilAsync(() => list.ViewModel.IsEmpty && app.Host.App.ActiveZone == null);
            Assert.Empty(await app.RunAsync(() => app.Host.App.DbContext.Zones.ToList()));
            Assert.Empty(await app.RunAsync(() => app.Host.App.DbContext.Devices.ToList()));
        }

        /// <summary>
        /// Opens Import from the zone list of a new database, lets the user give the token, taps "Import zone"
        /// and checks that the zone arrived whole.
        /// </summary>
        private static async Task ImportAsync(Action<ZoneImportPage> giveToken)
        {
            await using var app = await AppSession.StartAsync(new SimulatedDeviceSpec[0]);
            await app.TapAsync(await app.CurrentPageAsync(), "TbImport_Clicked");
            await app.WaitUntilAsync(() => app.ShownPage is ZoneImportPage);
            var import = (ZoneImportPage)await app.CurrentPageAsync();
            await RunAsync(app, () => giveToken(import));
            await RunAsync(app, () => import.ViewModel.ImportCommand.Execute(null));
            Assert.Equal(Translator.GetFormattedString("AlertMessageZoneImportSuccessful", "Home Mesh"), await app.AnswerAlertAsync(true));
            await app.WaitUntilAsync(() => app.ShownPage is ZoneListPage);

            var zone = await app.RunAsync(() => app.Host.App.DbContext.Zones.Include(x => x.Devices).Include(x => x.Groups).Single());
            Assert.Equal(Lamp.DeviceId, zone.Devices.Single().DeviceId);
            Assert.Equal("All", zone.Groups.Single().Name);
            Assert.True(PasswordHashService.Verify("secret", zone.ManagerPasswordHash));
        }

        private static IEnumerable<Element> Descendants(Element element) =>
            ((IElementController)element).LogicalChildren.SelectMany(child => Descendants(child).Prepend(child));

        [Fact]
        public async Task ExportedZoneIsImportedByScannedCodeAndByTypedToken()
        {
            using var cloud = await CloudServerProcess.StartAsync();
            string token;
            await using (var app = await AppSession.StartAsync(new[] { Lamp }))
            {
                var zone = await app.AddZoneAsync("Home Mesh", "homepw", LampRow());
                await RunAsync(app, () =>
                {
                    zone.ManagerPasswordHash = PasswordHashService.Hash("secret");
                    app.Host.App.DbContext.Groups.Add(new ZdbGroup { GroupId = Guid.NewGuid(), Name = "All", Icon = "Group", MeshAddress = 0x8001, Zone = zone });
                    app.Host.App.DbContext.SaveChanges();
                });
                var list = await OpenZoneListAsync(app);
                await SwipeAsync(app, list, "Home Mesh", "ButtonExport");
                await app.WaitUntilAsync(() => app.ShownPage is ZoneExportPage page && page.ViewModel.Token != null);
                var export = (ZoneExportPage)await app.CurrentPageAsync();
                token = await app.RunAsync(() => export.ViewModel.Token);

                Assert.Equal("SmartLuco:ZoneToken:" + token, await app.RunAsync(() => Descendants(export).OfType<ZXingBarcodeImageView>().Single().BarcodeValue));
                await RunAsync(app, () => export.ViewModel.QrCodeTapCommand.Execute(null));
                await app.TapAsync(export, "TokenLabel_Tapped");
                await app.WaitUntilAsync(() => Xamarin.Essentials.Clipboard.Text == token);
                Assert.StartsWith(token, Xamarin.Essentials.Share.Requests.Last().Text);
            }

            await ImportAsync(page => Descendants(page).OfType<ZXingScannerView>().Single().RaiseScanResult(new ZXing.Result("SmartLuco:ZoneToken:" + token, null, null, ZXing.BarcodeFormat.QR_CODE)));
            await ImportAsync(page => page.ViewModel.Token = " " + token + " ");
        }
    }
}
