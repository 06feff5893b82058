/*
 * Scans for nearby mesh devices and lists those that belong to the active zone along with their
 * signal strength. OnAppearing starts a refresh, which turns scanning on, waits, reads the scan
 * results and then gives the active zone back to the mesh service. From the list the user can make
 * a device identify itself over a mesh session, or pick one. The picked device comes back through
 * SelectTask, which is canceled instead if the popup is closed.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Syrivan.Cloud.Api.Models;
using Syrivan.BradeFen;
using Syrivan.BradeFen.Command;
using Syrivan.Smart.Common;
using Syrivan.Smart.Localization;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.Services;
using Syrivan.Zdb;
using Syrivan.Zdb.Models;

namespace Syrivan.Smart.ViewModels
{
    public class DeviceLocatorPopupViewModel : ViewModelBase
    {
        /// <summary>
        /// Both values are in milliseconds: the first is the wait after scanning starts, and the
        /// second is the timeout passed to EnsureConnected.
        /// </summary>
        const int ScanInterval = 3000;
        const int ConnectionTimeout = 3000;

        #region Self-Populating Properties
        private ZdbZone ActiveZone => App.GetActiveZone();
        private Syrivan.Smart.Services.MeshService MeshService => App.GetMeshService();
        private ZdbContext DbContext => App.GetDbContext();
        #endregion

        #region Properties
        VerboseObservableCollection<DeviceLocatorPopupItemViewModel> devices;
        public VerboseObservableCollection<DeviceLocatorPopupItemViewModel> Devices
        {
            get => devices;
            set
            {
                SetProperty(ref devices, value);
            }
        }

        public bool IsSelectable { get; set; }
        #endregion

        #region Methods
        public void OnAppearing()
        {
            // Execute starts the async refresh and returns before the scan has finished.
            RefreshCommand.Execute(null);
        }
        #endregion

        #region Fields
        /// <summary>
        /// SelectCommand completes this source and CloseCommand cancels it, so whichever runs first
        /// decides what SelectTask yields.
        /// </summary>
        TaskCompletionSource<ZdbDevice> selectTcs = new TaskCompletionSource<ZdbDevice>();
        #endregion

        #region Commands
        public Command RefreshCommand => new Command(async () =>
        {
            var busyPopup = new BusyPopupViewModel(Translator.GetString("StatusMessageScanning"));
            await BusyPopupHelper.ShowAsync(busyPopup, true);

            try
            {
                busyPopup.Message = Translator.GetString("StatusMessageScanning");
                await MeshService.SetScan(true);

                // Waiting gives advertisements time to collect before the scan results are read.
                await Task.Delay(ScanInterval);

                // A scanned device is kept when the active zone has at least one device with the
                // same DeviceId. This Where and the Select below are deferred and only run when
                // the collection is built at the end of the block.
                var devices = MeshService.GetScanDevices()
                    .Where(x => ActiveZone.Devices.Count(y => y.DeviceId == x.Advertisement.DeviceId) != 0);

                // Hands the mesh service the active zone again once scanning is done, as
                // ControlViewModel also does after its own scan.
                await MeshService.SetPersistentZone(ActiveZone);

                // Find cannot return null here, because the filter above kept only ids that appear
                // in ActiveZone.Devices.
                var deviceItems = devices.Select(x =>
                    new DeviceLocatorPopupItemViewModel(ActiveZone.Devices.Find(y => y.DeviceId == x.Advertisement.DeviceId), x.Device.Rssi));

                Devices = new VerboseObservableCollection<DeviceLocatorPopupItemViewModel>(deviceItems);
            }
            catch (UnauthorizedAccessException) { }
            catch (TaskCanceledException) { }
            finally
            {
                // The popup is closed on success, after a denied or canceled scan, and after any
                // other exception, which still propagates.
                busyPopup.Close();
            }
        });

        public Command<DeviceLocatorPopupItemViewModel> IdentifyCommand => new Command<DeviceLocatorPopupItemViewModel>(async (DeviceLocatorPopupItemViewModel deviceItem) =>
        {
            var busyPopup = new BusyPopupViewModel(Translator.GetString("StatusMessageConnecting"));
            await BusyPopupHelper.ShowAsync(busyPopup, true);

            try
            {
                busyPopup.Message = Translator.GetString("StatusMessageConnecting");
                // A null session means no connection was made within ConnectionTimeout; the early
                // return still runs the finally block below.
                var session = await MeshService.EnsureConnected(ConnectionTimeout);
                if (session == null)
                {
                    await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageConnectionFailed"));
                    return;
                }

                try
                {
                    // Sends Commission (identify) to the device's mesh address so the user can spot it.
                    await session.SendCommandAsync(new BsControlRequestCommand(deviceItem.DbModel.MeshAddress, uint.MaxValue, BsControlOperation.Commission));
                }
                catch (Exception e)
                {
                    // The alert shows the exception's own message, and the device is not retried.
                    await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetFormattedString("AlertMessageDeviceCommunicationError", e.Message));
                    return;
                }
            }
            finally
            {
                busyPopup.Close();
            }
        });

        public Command<DeviceLocatorPopupItemViewModel> SelectCommand => new Command<DeviceLocatorPopupItemViewModel>((DeviceLocatorPopupItemViewModel deviceItem) =>
        {
            // A second select, or a select after close, finds the task finished and does nothing.
            if (selectTcs.TrySetResult(deviceItem.DbModel))
            {
                Close();
            }
        });

        /// <summary>
        /// If a selection has already completed the task, TrySetCanceled does nothing and only
        /// Close takes effect.
        /// </summary>
        public Command CloseCommand => new Command(() =>
        {
            selectTcs.TrySetCanceled();
            Close();
        });

        /// <summary>
        /// Callers await this for the chosen device; it ends canceled when the popup is closed
        /// without a choice.
        /// </summary>
        public Task<ZdbDevice> SelectTask => selectTcs.Task;
        #endregion
    }
}
