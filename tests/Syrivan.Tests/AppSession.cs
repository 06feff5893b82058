using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Plugin.BLE.Simulation;
using Rg.Plugins.Popup.Services;
using Syrivan.Smart.Host;
using Syrivan.Smart.ViewModels;
using Syrivan.Smart.Views;
using Syrivan.Zdb.Models;
using Xamarin.Forms;
using Xunit;

// The app, the simulated radio and the popup stack are one per process, as on the phone.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Syrivan.Tests
{
    /// <summary>
    /// The app as the host starts it, on a database file, with the simulated devices a test gives.
    /// </summary>
    public sealed class AppSession : IAsyncDisposable
    {
        public SmartHost Host { get; private set; }

        public string ZdbPath { get; private set; }

        public static string NewPath() => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".zdb");

        public static async Task<AppSession> StartAsync(IEnumerable<SimulatedDeviceSpec> devices = null, string zdbPath = null)
        {
            if (devices != null)
            {
                SimulatedMeshRadio.Use(devices);
            }
            foreach (var popup in PopupNavigation.Instance.PopupStack.ToList())
            {
                await PopupNavigation.Instance.RemovePageAsync(popup);
            }
            var session = new AppSession { ZdbPath = zdbPath ?? NewPath() };
            session.Host = await SmartHost.StartAsync(session.ZdbPath);
            return session;
        }

        /// <summary>
        /// Stops this app and starts it again on the same file, as a user closing and opening it.
        /// </summary>
        public async Task<AppSession> RestartAsync()
        {
            await DisposeAsync();
            return await StartAsync(null, ZdbPath);
        }

        public async ValueTask DisposeAsync()
        {
            await Host.StopAsync();
            await Host.RunAsync(() => Host.App.MeshService.SetDisconnected());
        }

        public Task RunAsync(Func<Task> action) => Host.RunAsync(action);

        public Task RunAsync(Action action) => Host.RunAsync(() => { action(); return Task.CompletedTask; });

        public Task<T> RunAsync<T>(Func<Task<T>> function) => Host.RunAsync(function);

        public Task<T> RunAsync<T>(Func<T> function) => Host.RunAsync(() => Task.FromResult(function()));

        /// <summary>
        /// The page the user sees in the detail area; read it on the main thread.
        /// </summary>
        public Page ShownPage => ((NavigationPage)((MainPage)Host.App.MainPage).Detail).CurrentPage;

        public Task<Page> CurrentPageAsync() => RunAsync(() => ShownPage);

        /// <summary>
        /// The elements of this type below the element, as a user would find them on the screen.
        /// </summary>
        public static IEnumerable<T> Descendants<T>(Element element) =>
            element.LogicalChildren.SelectMany(child => (child is T found ? new[] { found } : new T[0]).Concat(Descendants<T>(child)));

        /// <summary>
        /// Runs a private handler of the page or view model, as the user's tap on its control would.
        /// </summary>
        public Task TapAsync(object target, string handler) => RunAsync(() =>
        {
            target.GetType().GetMethod(handler, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public)
                .Invoke(target, new object[] { target, EventArgs.Empty });
            return Task.CompletedTask;
        });

        /// <summary>
        /// Waits until the condition, checked on the main thread, holds.
        /// </summary>
        public async Task WaitUntilAsync(Func<bool> condition, int timeout = 15000)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeout);
            while (!await RunAsync(condition))
            {
                Assert.True(DateTime.UtcNow < deadline, "the app did not reach the expected state in time");
                await Task.Delay(50);
            }
        }

        /// <summary>
        /// Runs the user's tap and picks the button with this text key in the action sheet it shows.
        /// </summary>
        public async Task ChooseAsync(string buttonKey, Func<Task> tap)
        {
            var subscriber = new object();
            var button = Smart.Localization.Translator.GetString(buttonKey);
            MessagingCenter.Subscribe<Page, Xamarin.Forms.Internals.ActionSheetArguments>(subscriber, Page.ActionSheetSignalName, (page, sheet) => sheet.SetResult(button));
            try
            {
                await tap();
            }
            finally
            {
                MessagingCenter.Unsubscribe<Page, Xamarin.Forms.Internals.ActionSheetArguments>(subscriber, Page.ActionSheetSignalName);
            }
        }

        /// <summary>
        /// Waits for the alert popup and answers it as the user taps its accept or cancel button; gives its message.
        /// </summary>
        public async Task<string> AnswerAlertAsync(bool accept)
        {
            await WaitUntilAsync(() => PopupNavigation.Instance.PopupStack.OfType<AlertPopupPage>().Any());
            return await RunAsync(() =>
            {
                var viewModel = (AlertPopupViewModel)PopupNavigation.Instance.PopupStack.OfType<AlertPopupPage>().Last().BindingContext;
                (accept ? viewModel.AcceptCommand : viewModel.CancelCommand).Execute(null);
                return viewModel.Message;
            });
        }

        /// <summary>
        /// Puts a zone with these devices in the database and makes it the active zone, as a user who set them up before.
        /// </summary>
        public Task<ZdbZone> AddZoneAsync(string meshName, string meshPassword, params ZdbDevice[] devices) => RunAsync(() =>
        {
            foreach (var device in devices)
            {
                device.Configurations = new List<ZdbDeviceConfiguration>();
                device.GroupDevices = new List<ZdbGroupDevice>();
                device.SceneDevices = new List<ZdbSceneDevice>();
                device.ScheduleDevices = new List<ZdbScheduleDevice>();
            }
            var zone = new ZdbZone
            {
                ZoneId = Guid.NewGuid(), Name = meshName, Icon = "Home", Location = "Here", MeshName = meshName, MeshPassword = meshPassword, MeshLtk = new byte[16],
                Devices = devices.ToList(), Groups = new List<ZdbGroup>(), Scenes = new List<ZdbScene>(), Schedules = new List<ZdbSchedule>()
            };
            Host.App.DbContext.Zones.Add(zone);
            Host.App.DbContext.SaveChanges();
            Smart.Services.SettingsStorageService.DefaultZone = zone.ZoneId;
            Host.App.ActiveZone = zone;
            return zone;
        });
    }
}
