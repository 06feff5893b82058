/*
 * Runs the mesh add page, which reaches factory-new devices through one session on the default
 * mesh instead of a connection per device. Appearing makes the default zone persistent and
 * refreshes; a refresh broadcasts a scan request, collects responses for a fixed time and lists
 * one entry per device id. Identify, on, off and reboot reuse the base class's control request.
 * Adding connects once and hands each selected device to AddDeviceAsync, the proxy last, and
 * leaving the page makes the active zone persistent again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Syrivan.BradeFen;
using Syrivan.BradeFen.Command;
using Syrivan.Smart.Common;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.Localization;
using Syrivan.Smart.Services;

namespace Syrivan.Smart.ViewModels
{
    /// <summary>
    /// Adds factory-new devices found through any proxy of the default mesh: scans that mesh, lets
    /// the user identify and switch the devices, and moves the chosen ones onto the zone's mesh.
    /// </summary>
    public class ManageDeviceAddMeshViewModel : ManageDeviceAddViewModelBase
    {
        /// <summary>
        /// Milliseconds to collect scan responses.
        /// </summary>
        const int ScanInterval = 3000;
        /// <summary>
        /// Every device answers (device id modulo 1), whatever its hop count.
        /// </summary>
        const byte ScanModulus = 1;
        const byte HopCountMinimum = 0;
        const byte HopCountMaximum = byte.MaxValue;

        private readonly SingleTapEnforcer addDevicesSingleTap = new SingleTapEnforcer();

        VerboseObservableCollection<ManageDeviceAddMeshListItemViewModel> devices;
        public VerboseObservableCollection<ManageDeviceAddMeshListItemViewModel> Devices
        {
            get => devices;
            set => SetProperty(ref devices, value);
        }

        public async Task OnAppearing()
        {
            // Factory-new devices answer only on the default mesh.
            await MeshService.SetPersistentZone(MeshHelper.DefaultZone);
            // Execute is not awaited, so OnAppearing can complete before the scan finishes.
            RefreshCommand.Execute(null);
        }

        public async Task OnDisappearing()
        {
            await MeshService.SetPersistentZone(ActiveZone);
        }

        public Command RefreshCommand => new Command(async () =>
        {
            var busyPopup = new BusyPopupViewModel(Translator.GetString("StatusMessageConnecting"));
            await BusyPopupHelper.ShowAsync(busyPopup);
            try
            {
                // EnsureConnected gives null when no session is up within ConnectionTimeout; the
                // finally still hides the popup after the alert.
                var session = await MeshService.EnsureConnected(ConnectionTimeout);
                if (session == null)
                {
                    await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageConnectionFailed"));
                    return;
                }

                busyPopup.Message = Translator.GetString("StatusMessageScanning");
                // Keyed by device id, so a device answering more than once gets one entry, the
                // later response replacing the earlier.
                var found = new Dictionary<uint, ManageDeviceAddMeshListItemViewModel>();
                ResponseReceivedEventHandler<BsScanResponseCommand> handler = (sender, e) =>
                {
                    // The handler and the final read both lock the dictionary, guarding against
                    // responses arriving while the list is built.
                    lock (found)
                    {
                        found[e.Command.DeviceId] = new ManageDeviceAddMeshListItemViewModel(e.Command.DeviceId, e.Command.ProfileId);
                    }
                };
                // Subscribed before the request goes out, so early answers are not missed.
                session.BsScanResponseReceived += handler;
                try
                {
                    await session.SendCommandAsync(new BsScanRequestCommand(MeshAddress.Broadcast, ScanModulus, HopCountMinimum, HopCountMaximum));
                    await Task.Delay(ScanInterval);
                }
                finally
                {
                    // Removed in finally, so a failed send leaves no handler behind and answers
                    // after the interval are ignored.
                    session.BsScanResponseReceived -= handler;
                }

                lock (found)
                {
                    Devices = new VerboseObservableCollection<ManageDeviceAddMeshListItemViewModel>(found.Values);
                }
            }
            catch (Exception)
            {
                // Connection errors that throw, rather than returning null, also end here with the
                // scan message.
                await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageScanFailed"));
            }
            finally
            {
                await BusyPopupHelper.HideAsync();
            }
        });

        /// <summary>
        /// All four go through SendControlAsync; Commission is the operation used to identify.
        /// </summary>
        public Command<uint> IdentifyCommand => new Command<uint>(async deviceId => await SendControlAsync(deviceId, BsControlOperation.Commission));
        public Command<uint> OnCommand => new Command<uint>(async deviceId => await SendControlAsync(deviceId, BsControlOperation.On));
        public Command<uint> OffCommand => new Command<uint>(async deviceId => await SendControlAsync(deviceId, BsControlOperation.Off));
        public Command<uint> RebootCommand => new Command<uint>(async deviceId => await SendControlAsync(deviceId, BsControlOperation.Reboot));

        public Command<List<ManageDeviceAddMeshListItemViewModel>> AddDevicesCommand => new Command<List<ManageDeviceAddMeshListItemViewModel>>(async deviceItems =>
        {
            if (deviceItems.Count == 0 || !addDevicesSingleTap.TryEnter())
            {
                return;
            }

            if (!await AlertService.DisplayYesNoAsync(Translator.GetString("AlertTitleConfirmation"), Translator.GetString("AlertMessageConfirmAddingDevicesToZone")))
            {
                addDevicesSingleTap.Leave();
                return;
            }

            var busyPopup = new BusyPopupViewModel(Translator.GetString("StatusMessageConnecting"));
            await BusyPopupHelper.ShowAsync(busyPopup);
            try
            {
                // One session serves every selected device, since all are reached through its
                // proxy.
                var session = await MeshService.EnsureConnected(ConnectionTimeout);
                if (session == null)
                {
                    await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageConnectionFailed"));
                    addDevicesSingleTap.Leave();
                    return;
                }

                // The proxy goes last: once it leaves the default mesh, the others are out of reach.
                var ordered = deviceItems.OrderBy(x => x.DeviceId == session.ProxyDeviceId).ToList();
                // OrderBy puts false before true and keeps the rest in order: selection A, P, B
                // with proxy P becomes A, B, P.
                for (var index = 0; index < ordered.Count; ++index)
                {
                    if (!await AddDeviceAsync(session, busyPopup, ordered[index].DeviceId, index + 1, ordered.Count))
                    {
                        // A failure stops the run; devices already added stay in the zone.
                        addDevicesSingleTap.Leave();
                        return;
                    }
                }
            }
            finally
            {
                await BusyPopupHelper.HideAsync();
            }

            // The guard stays taken, as the page closes.
            Close();
        });
    }
}
