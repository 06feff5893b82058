/*
 * Runs the direct add page. Appearing starts a timed Bluetooth scan and lists devices advertising
 * the default mesh name; identifying or adding points the persistent connection at one such device
 * on the default zone, and leaving the page aborts the scan and makes the active zone persistent
 * again. Adding connects to each selected device in turn and hands it to AddDeviceAsync, stopping
 * with an alert at the first failure and closing the page when all succeed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Syrivan.BradeFen.Command;
using Syrivan.Smart.Common;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.Localization;
using Syrivan.Smart.Services;

namespace Syrivan.Smart.ViewModels
{
    /// <summary>
    /// Adds factory-new devices one by one over a direct connection to each: lists the devices
    /// advertising the default mesh, identifies one on request, and moves the chosen ones onto the
    /// zone's mesh.
    /// </summary>
    public class ManageDeviceAddDirectViewModel : ManageDeviceAddViewModelBase
    {
        /// <summary>
        /// Milliseconds the scan runs before its device list is read; devices that have not
        /// advertised by then are missing until the next refresh.
        /// </summary>
        const int ScanInterval = 3000;

        /// <summary>
        /// Keeps a second tap from starting a parallel add run.
        /// </summary>
        private readonly SingleTapEnforcer addDevicesSingleTap = new SingleTapEnforcer();

        VerboseObservableCollection<ManageDeviceAddDirectListItemViewModel> devices;
        public VerboseObservableCollection<ManageDeviceAddDirectListItemViewModel> Devices
        {
            get => devices;
            set => SetProperty(ref devices, value);
        }

        public void OnAppearing()
        {
            RefreshCommand.Execute(null);
        }

        public async void OnDisappearing()
        {
            await MeshService.AbortScan();
            // Identify and add leave a factory device as the persistent target, so the active zone
            // is restored here.
            await MeshService.SetPersistentZone(ActiveZone);
        }

        public Command RefreshCommand => new Command(async () =>
        {
            var busyPopup = new BusyPopupViewModel(Translator.GetString("StatusMessageScanning"));
            await BusyPopupHelper.ShowAsync(busyPopup);
            try
            {
                await MeshService.SetScan(true);
                await Task.Delay(ScanInterval);

                // Each refresh replaces the list rather than merging into it.
                Devices = new VerboseObservableCollection<ManageDeviceAddDirectListItemViewModel>(MeshService.GetScanDevices()
                    .Where(x => x.Advertisement.Name == MeshHelper.DefaultMeshName)
                    .Select(x => new ManageDeviceAddDirectListItemViewModel(x)));
            }
            catch (UnauthorizedAccessException)
            {
                // Only this access error is caught here; it is shown as a request to turn
                // Bluetooth on.
                await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleBluetoothDisabled"), Translator.GetString("AlertMessageTurnOnBluetooth"));
            }
            finally
            {
                await BusyPopupHelper.HideAsync();
            }
        });

        public Command<ManageDeviceAddDirectListItemViewModel> DeviceIdentifyCommand => new Command<ManageDeviceAddDirectListItemViewModel>(async deviceItem =>
        {
            // The device becomes the persistent target first, so the connection that
            // SendControlAsync ensures reaches it; Commission is the operation used to identify
            // it.
            await MeshService.SetPersistentDevice(MeshHelper.DefaultZone, deviceItem.Advertisement.DeviceId);
            await SendControlAsync(deviceItem.Advertisement.DeviceId, BsControlOperation.Commission);
        });

        public Command<IEnumerable<ManageDeviceAddDirectListItemViewModel>> AddDevicesCommand => new Command<IEnumerable<ManageDeviceAddDirectListItemViewModel>>(async selectedItems =>
        {
            // Null entries are dropped, and an empty selection returns before the guard is taken,
            // so no Leave is owed.
            var deviceItems = selectedItems.Where(x => x != null).ToList();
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
                for (var index = 0; index < deviceItems.Count; ++index)
                {
                    var deviceId = deviceItems[index].Advertisement.DeviceId;
                    // For the second of three devices this message carries its id with 2 and 3.
                    busyPopup.Message = Translator.GetFormattedString("StatusMessageConnectingToWithProgress", deviceItems[index].DeviceId, index + 1, deviceItems.Count);

                    await MeshService.SetPersistentDevice(MeshHelper.DefaultZone, deviceId);
                    var session = await MeshService.EnsureConnected(ConnectionTimeout);
                    if (session == null)
                    {
                        await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetFormattedString("AlertMessageDeviceAddConnectionFailedFor", deviceItems[index].DeviceId));
                        addDevicesSingleTap.Leave();
                        // Devices added before the failing one stay in the zone; the rest are not
                        // tried.
                        return;
                    }

                    if (!await AddDeviceAsync(session, busyPopup, deviceId, index + 1, deviceItems.Count))
                    {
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
