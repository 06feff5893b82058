using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Plugin.BLE.Simulation;
using Syrivan.BradeFen;
using Syrivan.BradeFen.Command;
using Syrivan.Smart.Host;
using Syrivan.Smart.Services;
using Syrivan.Zdb.Models;
using Xamarin.Forms;
using Xunit;

namespace Syrivan.Tests
{
    /// <summary>
    /// MeshService as the pages use it, with two simulated lamps of one zone behind the adapter.
    /// </summary>
    [Collection("SimulatedMeshRadio")]
    public class MeshServiceTests : IDisposable
    {
        /// <summary>
        /// Static so every test's platform services and MeshService share one main thread; xUnit
        /// builds a new class instance for each test.
        /// </summary>
        private static readonly HeadlessMainThread MainThread = new HeadlessMainThread();
        private readonly ZdbZone zone = new ZdbZone { ZoneId = Guid.NewGuid(), Name = "Office", MeshName = "Office Mesh", MeshPassword = "secret1" };
        private readonly MeshService meshService;

        public MeshServiceTests()
        {
            Device.PlatformServices = new HeadlessPlatformServices(MainThread);
            SimulatedMeshRadio.Use(new[]
            {
                new SimulatedDeviceSpec { DeviceId = 0x00100001, MeshName = "Office Mesh", MeshPassword = "secret1", MeshAddress = 1, Rssi = -70 },
                new SimulatedDeviceSpec { DeviceId = 0x00100002, MeshName = "Office Mesh", MeshPassword = "secret1", MeshAddress = 2, Rssi = -50 }
            });
            // The app builds it on the main thread, where it raises its events.
            meshService = MainThread.InvokeAsync(() => Task.FromResult(new MeshService())).Result;
        }

        public void Dispose()
        {
            // Blocks until the link is released, so the next test in the collection finds the
            // simulated lamps free; xUnit runs one collection's tests one at a time.
            meshService.SetDisconnected().Wait();
        }

        [Fact]
        public async Task ZoneCredentialsGiveALoggedInSessionToTheStrongestProxyAndRaiseConnected()
        {
            var connected = new TaskCompletionSource<MeshSession>();
            // TrySetResult, because Connected may be raised more than once.
            meshService.Connected += (sender, e) => connected.TrySetResult(e.Session);

            await meshService.SetPersistentZone(zone);
            var session = await meshService.EnsureConnected(3000);

            Assert.NotNull(session);
            Assert.True(session.IsAuthenticated);
            // The lamp advertising at -50 must be picked over the one at -70.
            Assert.Equal(0x00100002u, session.ProxyDeviceId);
            Assert.Same(session, await connected.Task.WaitAsync(TimeSpan.FromSeconds(1)));
        }

        [Fact]
        public async Task WrongPasswordNeverConnectsAndEnsureConnectedGivesNullWithinItsTimeout()
        {
            var isConnected = false;
            meshService.Connected += (sender, e) => isConnected = true;

            await meshService.SetPersistentZone(new ZdbZone { ZoneId = Guid.NewGuid(), MeshName = "Office Mesh", MeshPassword = "wrong" });
            var stopwatch = Stopwatch.StartNew();

            Assert.Null(await meshService.EnsureConnected(2000));
            // The null must come after about the full 2000 ms timeout, not from an early failure;
            // the upper bound leaves 1000 ms of scheduling slack.
            Assert.InRange(stopwatch.ElapsedMilliseconds, 1900, 3000);
            Assert.False(isConnected);
            Assert.Null(meshService.Session);
        }

        [Fact]
        public async Task CommandChangesTheDeviceAndItsStatusComesBack()
        {
            await meshService.SetPersistentZone(zone);
            var session = await meshService.EnsureConnected(3000);
            var status = new TaskCompletionSource<DeviceStatusResponseCommand>();
            // Subscribe before sending, so a fast response is not missed.
            session.DeviceStatusResponseReceived += (sender, e) => status.TrySetResult(e.Command);

            await meshService.Session.SendCommandAsync(new BsActionRequestCommand(1, BsActionPriority.Override, BsActionType.SetLevelDiscrete, 70, 0, false));
            await meshService.Session.SendCommandAsync(new DeviceStatusRequestCommand(1, 3));
            var response = await status.Task.WaitAsync(TimeSpan.FromSeconds(3));

            Assert.Equal(70, SimulatedMeshRadio.Find(0x00100001).Level);
            Assert.Equal(1, response.SourceAddress);
            Assert.Equal(70, response.Level);
        }

        [Fact]
        public async Task CommandOnALinkThatTheProxyHasDroppedFails()
        {
            await meshService.SetPersistentZone(zone);
            var session = await meshService.EnsureConnected(3000);
            var dropped = new TaskCompletionSource<bool>();
            session.Connection.Disconnected += (sender, e) => dropped.TrySetResult(true);

            // Address 2 is the proxy lamp, so rebooting it drops the session's own link.
            await session.SendCommandAsync(new BsControlRequestCommand(2, uint.MaxValue, BsControlOperation.Reboot));
            await dropped.Task.WaitAsync(TimeSpan.FromSeconds(3));

            // The dropped session is not reconnected behind the caller's back; a send on it
            // throws.
            await Assert.ThrowsAsync<IOException>(() => session.SendCommandAsync(new BsActionRequestCommand(1, BsActionPriority.Override, BsActionType.SetLevelDiscrete, 70, 0, false)));
        }

        [Fact]
        public async Task ZoneMaxRssiIsTheStrongestAdvertOrMinusOneWhenNobodyAdvertises()
        {
            await meshService.SetScan(true);
            var stopwatch = Stopwatch.StartNew();
            // Adverts arrive some time after scanning starts, so poll for up to 10 s until the
            // stronger lamp's -50 shows.
            while (meshService.GetScanZoneMaxRssi(zone) != -50 && stopwatch.ElapsedMilliseconds < 10000)
            {
                await Task.Delay(100);
            }

            Assert.Equal(-50, meshService.GetScanZoneMaxRssi(zone));
            // No advert for this mesh name yields -1, not zero or null.
            Assert.Equal(-1, meshService.GetScanZoneMaxRssi(new ZdbZone { MeshName = "Nobody Here" }));
        }
    }
}
