/*
 * Drives a popup that lets the user pick one device of the active zone and returns the pick
 * through an awaitable Task. OnAppearing rebuilds the Devices list from the zone and leaves out
 * anything in Exclusions, so Exclusions must be set before the popup appears. A tap completes the
 * shared TaskCompletionSource with the device and closes the popup, and cancel marks it cancelled;
 * only the first of these outcomes counts. The identify action is separate: it connects to the
 * mesh behind a busy popup, asks the tapped device to identify itself and reports failures in
 * alerts.
 */
using Syrivan.Smart.Common;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.Localization;
using Syrivan.Smart.Services;
using Syrivan.Zdb;
using Syrivan.Zdb.Models;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using System.Threading.Tasks;
using Syrivan.BradeFen.Command;
using System;

namespace Syrivan.Smart.ViewModels
{
    public class DeviceSelectPopupViewModel : ViewModelBase
    {
        /// <summary>
        /// Guards TapCommand so that a repeated tap cannot run the selection a second time.
        /// </summary>
        Common.SingleTapEnforcer selectSingleTap = new Common.SingleTapEnforcer();
        const int ConnectionTimeout = 3000;
        const int RetryCount = 6;

        /// <summary>
        /// Shared by TapCommand, CancelCommand and the Task property; it is created once, so the
        /// first TrySetResult or TrySetCanceled wins and later calls return false without effect.
        /// </summary>
        TaskCompletionSource<ZdbDevice> selectTcs = new TaskCompletionSource<ZdbDevice>();
        public IEnumerable<ZdbDevice> Exclusions { get; set; }
        VerboseObservableCollection<DeviceSelectPopupItemViewModel> devices;
        public VerboseObservableCollection<DeviceSelectPopupItemViewModel> Devices
        {
            get
            {
                return devices;
            }
            set
            {
                SetProperty(ref devices, value);
            }
        }
        #region Business logic
        ZdbZone ActiveZone => App.GetActiveZone();
        // Method to reload the devices
        public void ReloadDevices()
        {
            // The branches exist because a null Exclusions means no filtering, and then the whole
            // zone list is wrapped in item view models.
            if (Exclusions != null)
            {
                Devices = new VerboseObservableCollection<DeviceSelectPopupItemViewModel>(
                        ActiveZone.Devices
                            .Where(x => !Exclusions?.Contains(x) ?? false)
                            .Select(x => new DeviceSelectPopupItemViewModel(x))
                    );
            }
            else
            {
                Devices = new VerboseObservableCollection<DeviceSelectPopupItemViewModel>(
                        ActiveZone.Devices
                            .Select(x => new DeviceSelectPopupItemViewModel(x))
                    );
            }
        }
        public void OnAppearing()
        {
            ReloadDevices();
        }
        
        /// <summary>
        /// Mesh service.
        /// </summary>
        private Services.MeshService MeshService
        {
            get { return App.GetMeshService(); }
        }

        /// <summary>
        /// Database context.
        /// </summary>
        private ZdbContext DbContext
        {
            get { return App.GetDbContext(); }
        }

        #endregion
        #region Business commands
        /// <summary>
        /// Gets the identify device command.
        /// </summary>
        /// <value>
        /// The identify device command.
        /// </value>
        public Command<DeviceSelectPopupItemViewModel> IdentifyCommand
        {
            get
            {
                // A new command object is built on every read of this property.
                return new Command<DeviceSelectPopupItemViewModel>(async deviceItem =>
                {
                    // Start busy indicator
                    var busyPopup = new BusyPopupViewModel(Translator.GetString("StatusMessageConnecting"));
                    // The popup is shown before the try block, so HideAsync in finally runs only
                    // after ShowAsync has completed.
                    await BusyPopupHelper.ShowAsync(busyPopup);

                    try
                    {
                        // Start session
                        busyPopup.Message = Translator.GetString("StatusMessageConnecting");
                        // ConnectionTimeout (3000) is passed as the wait limit. A null session
                        // means no connection, which is reported and ends the command, and finally
                        // still hides the busy popup.
                        var session = await MeshService.EnsureConnected(ConnectionTimeout);
                        if (session == null)
                        {
                            await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageConnectionFailed"));
                            return;
                        }

                        // Send command
                        try
                        {
                            // Sends a Commission control request to the device's mesh address,
                            // passing uint.MaxValue as the second argument, to make the device
                            // identify itself.
                            await session.SendCommandAsync(new BsControlRequestCommand(deviceItem.DbModel.MeshAddress, uint.MaxValue, Syrivan.BradeFen.Command.BsControlOperation.Commission));
                        }
                        catch (Exception ex)
                        {
                            // A send failure is shown with its exception message formatted into
                            // the localized text, and the command is not retried.
                            await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetFormattedString("AlertMessageDeviceCommunicationError", ex.Message));
                            return;
                        }
                    }
                    finally
                    {
                        await BusyPopupHelper.HideAsync();
                    }
                });
            }
        }
        /// <summary>
        /// Gets the cancel command.
        /// </summary>
        /// <value>
        /// The cancel command.
        /// </value>
        public Command CancelCommand
        {
            get
            {
                // Only cancels the pick. Unlike TapCommand it does not call Close, and it has no
                // effect if a device was already chosen.
                return new Command(() => { selectTcs.TrySetCanceled(); });
            }
        }
    
        /// <summary>
        /// Gets the tap device command.
        /// </summary>
        /// <value>
        /// The tap device command.
        /// </value>
        public Command<DeviceSelectPopupItemViewModel> TapCommand
        {
            get
            {
                return new Command<DeviceSelectPopupItemViewModel>(item =>
                {
                    // A tap that TryEnter refuses is dropped, so a second quick tap can neither
                    // complete the Task nor close the popup again.
                    if (!selectSingleTap.TryEnter()) return;
                    selectTcs.TrySetResult(item.DbModel);
                    Close();
                });
            }
        }
        /// <summary>
        /// Awaiting it yields the tapped ZdbDevice, or throws TaskCanceledException after
        /// CancelCommand.
        /// </summary>
        public Task<ZdbDevice> Task => selectTcs.Task;

        #endregion
    }
}
