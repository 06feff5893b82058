/*
 * Runs a popup that puts a mesh motion sensor into a test mode so the user can tune its
 * sensitivity, and hands the chosen value back through CalibrateTask. OnAppearing connects and
 * sends four property-set requests in a fixed order: model, target address, sensitivity, then
 * enable. isInitialized is set only when all four succeed. Any failure there cancels the result
 * task and closes the popup. Later changes to Sensitivity go through a debounced command that
 * sends only the newest value. Done completes the task and Cancel cancels it, while OnDisappearing
 * turns test mode off and sets the target's action priority back to Autonomous.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Syrivan.BradeFen;
using Syrivan.BradeFen.Command;
using Syrivan.BradeFen.Process;
using Syrivan.Smart.Common;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.Localization;
using Syrivan.Smart.Services;
using Syrivan.Zdb;
using Syrivan.Zdb.Models;
using Xamarin.Forms;

namespace Syrivan.Smart.ViewModels
{
    public class ManageDeviceConfigureKmMotionSensorCalibrationPopupViewModel : ViewModelBase
    {
        /// <summary>
        /// Passed to every EnsureConnected call, each of which is retried independently.
        /// </summary>
        private const int ConnectionTimeout = 3000;
        private const int ActionTime = 600;
        /// <summary>
        /// Milliseconds, because it is passed to Task.Delay(int); changes arriving closer together
        /// than this collapse into one device write.
        /// </summary>
        private const int DebounceTime = 300;
        /// <summary>
        /// Stays false until OnAppearing has put the sensor into test mode, so
        /// UpdateSensitivityCommand sends nothing before then, including during the constructor's
        /// own Sensitivity assignment.
        /// </summary>
        private bool isInitialized = false;

        private ZdbZone ActiveZone => App.GetActiveZone();
        private MeshService MeshService => App.GetMeshService();
        private ZdbContext DbContext => App.GetDbContext();


        public byte SensorModel { get; }

        public ZdbDevice SensorDevice { get; }

        public ushort TargetAddress { get; }

        /// <summary>
        /// The 70 is always overwritten by the constructor's initialSensitivity.
        /// </summary>
        private ushort sensitivity = 70;
        public ushort Sensitivity
        {
            get => sensitivity;
            set
            {
                // SetProperty's result is ignored, so the command runs on every assignment, even
                // when the value is unchanged; the debounce absorbs the repeats.
                SetProperty(ref sensitivity, value);
                UpdateSensitivityCommand.Execute(null);
            }
        }

        /// <summary>
        /// Completed at most once, because every completion uses TrySet*. Whichever of Done, Cancel
        /// or a failed OnAppearing runs first decides the outcome, and later calls do nothing.
        /// </summary>
        private TaskCompletionSource<ushort> calibrateTcs = new TaskCompletionSource<ushort>();

        /// <summary>
        /// Each enforcer keeps a second tap from starting an overlapping run of the same command
        /// while one is in progress.
        /// </summary>
        SingleTapEnforcer testSingleTap = new SingleTapEnforcer();
        SingleTapEnforcer doneSingleTap = new SingleTapEnforcer();

        /// <summary>
        /// Shared counter used by the debounce: each invocation of UpdateSensitivityCommand takes a
        /// ticket, and only the latest ticket proceeds.
        /// </summary>
        private int updateSensitivityDebouncer = 0;

        public ManageDeviceConfigureKmMotionSensorCalibrationPopupViewModel(
            byte sensorModel,
            ZdbDevice sensorDevice,
            ushort targetAddress,
            ushort initialSensitivity)
        {
            this.SensorModel = sensorModel;
            this.SensorDevice = sensorDevice;
            this.TargetAddress = targetAddress;
            // Assigning through the property triggers UpdateSensitivityCommand, which returns at
            // once here because isInitialized is still false.
            this.Sensitivity = initialSensitivity;
        }

        public async Task OnAppearing()
        {
            var busyPopup = new BusyPopupViewModel(Translator.GetString("StatusMessageConnecting"));
            await BusyPopupHelper.ShowAsync(busyPopup);
            try
            {
                busyPopup.Message = Translator.GetString("StatusMessageConnecting");
                var meshSession = await this.MeshService.EnsureConnected(ConnectionTimeout);
                
                if (meshSession is null)
                {
                    await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageConnectionFailed"));
                    // Thrown only to reach the outer catch, which cancels CalibrateTask and closes
                    // the popup after the alert.
                    throw new Exception();
                }

                // set device mode to calibration mode
                busyPopup.Message = Translator.GetString("StatusMessageSettingDeviceProperty");
                // The process subscribes to the session's response event, sends the request, and
                // NextAsync completes on the first response whose PropertyType matches; any
                // exception from it is reported as the device not responding.
                var propertySet = new RequestResponseProcess<MsPropertySetResponseCommand>(
                    meshSession,
                    new MsPropertySetRequestCommand(this.SensorDevice.MeshAddress, MsPropertyType.TestModel, (uint)this.SensorModel),
                    (session, handler) => session.MsPropertySetResponseReceived += handler,
                    (session, handler) => session.MsPropertySetResponseReceived -= handler,
                    response => response.PropertyType == MsPropertyType.TestModel
                );
                try
                {
                    await propertySet.NextAsync();
                }
                catch (System.Exception ex)
                {
                    await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageDeviceNotResponding"));
                    // Rethrown after the alert so the outer catch cancels and closes; the
                    // remaining steps are skipped.
                    throw ex;
                }

                // set action target address
                busyPopup.Message = Translator.GetString("StatusMessageSettingDeviceProperty");
                propertySet = new RequestResponseProcess<MsPropertySetResponseCommand>(
                    meshSession,
                    new MsPropertySetRequestCommand(SensorDevice.MeshAddress, MsPropertyType.TestTarget, TargetAddress),
                    (session, handler) => session.MsPropertySetResponseReceived += handler,
                    (session, handler) => session.MsPropertySetResponseReceived -= handler,
                    response => response.PropertyType == MsPropertyType.TestTarget
                );
                try
                {
                    await propertySet.NextAsync();
                }
                catch (System.Exception ex)
                {
                    await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageDeviceNotResponding"));
                    throw ex;
                }

                // set sensitivity
                busyPopup.Message = Translator.GetString("StatusMessageSettingDeviceProperty");
                propertySet = new RequestResponseProcess<MsPropertySetResponseCommand>(
                    meshSession,
                    new MsPropertySetRequestCommand(SensorDevice.MeshAddress, MsPropertyType.TestSensitivity, sensitivity),
                    (session, handler) => session.MsPropertySetResponseReceived += handler,
                    (session, handler) => session.MsPropertySetResponseReceived -= handler,
                    response => response.PropertyType == MsPropertyType.TestSensitivity
                );
                try
                {
                    await propertySet.NextAsync();
                }
                catch (System.Exception ex)
                {
                    await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageDeviceNotResponding"));
                    throw ex;
                }

                // start calibration
                busyPopup.Message = Translator.GetString("StatusMessageSettingDeviceProperty");
                propertySet = new RequestResponseProcess<MsPropertySetResponseCommand>(
                    meshSession,
                    new MsPropertySetRequestCommand(
                        SensorDevice.MeshAddress,
                        MsPropertyType.TestEnabled,
                        Convert.ToByte(true)),
                    (session, handler) => session.MsPropertySetResponseReceived += handler,
                    (session, handler) => session.MsPropertySetResponseReceived -= handler,
                    response => response.PropertyType == MsPropertyType.TestEnabled
                );
                try
                {
                    await propertySet.NextAsync();
                }
                catch (System.Exception ex)
                {
                    await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageDeviceNotResponding"));
                    throw ex;
                }

                // Reached only when all four requests were acknowledged; from here on, sensitivity
                // changes are sent to the device.
                this.isInitialized = true;
            }
            catch
            {
                // Awaiting CalibrateTask after this throws TaskCanceledException.
                this.calibrateTcs.TrySetCanceled();
                Close();
            }
            finally
            {
                await BusyPopupHelper.HideAsync();
            }
        }

        /// <summary>
        /// Runs whether or not OnAppearing succeeded. Failures here show an alert and return
        /// instead of throwing, and a failure in the disable step skips the priority reset.
        /// </summary>
        public async Task OnDisappearing()
        {
            var busyPopup = new BusyPopupViewModel(Translator.GetString("StatusMessageConnecting"));
            await BusyPopupHelper.ShowAsync(busyPopup);
            try
            {
                busyPopup.Message = Translator.GetString("StatusMessageConnecting");
                var meshSession = await this.MeshService.EnsureConnected(ConnectionTimeout);

                if (meshSession is null)
                {
                    await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageConnectionFailed"));
                    return;
                }

                // cancel calibration
                busyPopup.Message = Translator.GetString("StatusMessageSettingDeviceProperty");
                var propertySet = new RequestResponseProcess<MsPropertySetResponseCommand>(
                    meshSession,
                    new MsPropertySetRequestCommand(
                        SensorDevice.MeshAddress,
                        MsPropertyType.TestEnabled,
                        Convert.ToByte(false)),
                    (session, handler) => session.MsPropertySetResponseReceived += handler,
                    (session, handler) => session.MsPropertySetResponseReceived -= handler,
                    response => response.PropertyType == MsPropertyType.TestEnabled
                );
                try
                {
                    await propertySet.NextAsync();
                }
                catch
                {
                    await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageDeviceNotResponding"));
                    return;
                }

                // reset the target's action priority
                try
                {
                    // Undoes the Highest priority that TestCommand uses, so the target goes back
                    // to Autonomous behaviour; this is sent without waiting for a response.
                    var setModeCmd = new BsPrioritySetCommand(this.TargetAddress, BsActionPriority.Autonomous);
                    await meshSession.SendCommandAsync(setModeCmd);
                }
                catch
                {
                    await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageDeviceNotResponding"));
                    return;
                }
            }
            finally
            {
                await BusyPopupHelper.HideAsync();
            }
        }

        /// <summary>
        /// A new Command is built on every access, so any state that must survive between calls
        /// lives in the fields, such as the debounce counter.
        /// </summary>
        public Command UpdateSensitivityCommand => new Command(async () =>
        {
            if (!this.isInitialized)
            {
                return;
            }

            // debounce the repeating function call of data change
            var debounceReference = Interlocked.Increment(ref updateSensitivityDebouncer);
            await Task.Delay(DebounceTime);
            if (updateSensitivityDebouncer != debounceReference)
            {
                return;
            }

            // A zero sensitivity is never sent; DoneCommand also refuses it, with an alert.
            if (this.sensitivity == 0)
            {
                return;
            }

            var busyPopup = new BusyPopupViewModel(Translator.GetString("StatusMessageConnecting"));
            await BusyPopupHelper.ShowAsync(busyPopup);
            try
            {
                busyPopup.Message = Translator.GetString("StatusMessageConnecting");
                var meshSession = await this.MeshService.EnsureConnected(ConnectionTimeout);

                if (meshSession is null)
                {
                    await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageConnectionFailed"));
                    return;
                }

                busyPopup.Message = Translator.GetString("StatusMessageSettingDeviceProperty");
                var propertySet = new RequestResponseProcess<MsPropertySetResponseCommand>(
                    meshSession,
                    new MsPropertySetRequestCommand(SensorDevice.MeshAddress, MsPropertyType.TestSensitivity, sensitivity),
                    (session, handler) => session.MsPropertySetResponseReceived += handler,
                    (session, handler) => session.MsPropertySetResponseReceived -= handler,
                    response => response.PropertyType == MsPropertyType.TestSensitivity
                );
                try
                {
                    await propertySet.NextAsync();
                }
                catch
                {
                    await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageDeviceNotResponding"));
                    return;
                }
            }
            finally
            {
                await BusyPopupHelper.HideAsync();
            }
        });

        /// <summary>
        /// Makes the target blink briefly at Highest priority so the user can see its response; the
        /// exception is the only failure signal, since no response is awaited.
        /// </summary>
        public Command TestCommand => new Command(async () =>
        {
            if (!this.testSingleTap.TryEnter())
            {
                return;
            }

            var busyPopup = new BusyPopupViewModel(Translator.GetString("StatusMessageConnecting"));
            await BusyPopupHelper.ShowAsync(busyPopup);
            try
            {
                busyPopup.Message = Translator.GetString("StatusMessageConnecting");
                var meshSession = await this.MeshService.EnsureConnected(ConnectionTimeout);

                if (meshSession is null)
                {
                    await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageConnectionFailed"));
                    return;
                }

                try
                {
                    await meshSession.SendCommandAsync(
                        new BsActionRequestCommand(this.TargetAddress, BsActionPriority.Highest, BsActionType.OnOffBlinkShort, 0, ActionTime, false)
                    );
                }
                catch
                {
                    await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageDeviceNotResponding"));
                    return;
                }
            }
            finally
            {
                await BusyPopupHelper.HideAsync();
                // Released in finally, so a failed connection or send still lets the button be
                // tapped again.
                this.testSingleTap.Leave();
            }
        });

        public Command DoneCommand => new Command(async () =>
        {
            // On success the enforcer is never left, so a second Done tap after the popup closes
            // does nothing.
            if (!this.doneSingleTap.TryEnter())
            {
                return;
            }

            if (this.sensitivity == 0)
            {
                await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageSensitivityCannotBeZero"));
                // Released only on this rejection path, so the user can fix the value and tap Done
                // again.
                this.doneSingleTap.Leave();
                return;
            }

            // Hands the current sensitivity to whoever awaits CalibrateTask before the popup
            // closes.
            this.calibrateTcs.TrySetResult(this.sensitivity);
            Close();
        });

        /// <summary>
        /// No single-tap guard is needed here: TrySetCanceled is a no-op once the task is complete,
        /// though Close still runs on every tap.
        /// </summary>
        public Command CancelCommand => new Command(() =>
        {
            this.calibrateTcs.TrySetCanceled();
            Close();
        });

        /// <summary>
        /// Completes with the sensitivity on Done, or is cancelled on Cancel or on a failed
        /// OnAppearing; callers await this for the outcome.
        /// </summary>
        public Task<ushort> CalibrateTask => this.calibrateTcs.Task;
    }
}
