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
using Syrivan.Zdb.Models;
using Xamarin.Forms;

namespace Syrivan.Smart.ViewModels
{
    /// <summary>
    /// Popup view model that puts a luminance sensor into test mode, lets the user drive the
    /// target to a control level, reads the sensor's realtime value as the reference and reports
    /// it through CalibrateTask.
    /// </summary>
    public class ManageDeviceConfigureKmLuminanceSensorCalibrationPopupViewModel : ViewModelBase
    {
        private const int ConnectionTimeout = 3000;
        private const int ActionTime = 600;
        private const int DebounceTime = 300;

        /// <summary>
        /// Set once OnAppearing has put the sensor into test mode; until then level changes are
        /// not sent.
        /// </summary>
        private bool isInitialized = false;
        private int updateControlLevelDebouncer = 0;
        private uint reference;
        private TaskCompletionSource<uint> calibrateTcs = new TaskCompletionSource<uint>();
        private SingleTapEnforcer calibrateSingleTap = new SingleTapEnforcer();

        private MeshService MeshService => App.GetMeshService();

        public byte SensorModel { get; }
        public ZdbDevice SensorDevice { get; }
        public ushort TargetAddress { get; }

        private byte controlLevel = 100;
        public byte ControlLevel
        {
            get => controlLevel;
            set
            {
                SetProperty(ref controlLevel, value);
                UpdateControlLevel();
            }
        }

        private string referenceValueText = Translator.GetString("ValueNotSelected");
        public string ReferenceValueText
        {
            get => referenceValueText;
            set => SetProperty(ref referenceValueText, value);
        }

        private bool canExecuteDone;
        public bool CanExecuteDone
        {
            get => canExecuteDone;
            set => SetProperty(ref canExecuteDone, value);
        }

        public ManageDeviceConfigureKmLuminanceSensorCalibrationPopupViewModel(byte sensorModel, ZdbDevice sensorDevice, ushort targetAddress)
        {
            SensorModel = sensorModel;
            SensorDevice = sensorDevice;
            TargetAddress = targetAddress;
        }

        /// <summary>
        /// Sets the test model, starts test mode and drives the target to the control level. Any
        /// failure cancels CalibrateTask and closes the popup.
        /// </summary>
        public async Task OnAppearing()
        {
            var busyPopup = new BusyPopupViewModel(Translator.GetString("StatusMessageConnecting"));
            await BusyPopupHelper.ShowAsync(busyPopup);
            try
            {
                var meshSession = await ConnectAsync();
                busyPopup.Message = Translator.GetString("StatusMessageSettingDeviceProperty");
                await SetSensorPropertyAsync(meshSession, LsPropertyType.TestModel, SensorModel);
                await SetSensorPropertyAsync(meshSession, LsPropertyType.TestEnabled, Convert.ToByte(true));
                await meshSession.SendCommandAsync(new BsActionRequestCommand(TargetAddress, BsActionPriority.Highest, BsActionType.SetLevelDiscrete, controlLevel, ActionTime, false));
                isInitialized = true;
            }
            catch
            {
                calibrateTcs.TrySetCanceled();
                Close();
            }
            finally
            {
                await BusyPopupHelper.HideAsync();
            }
        }

        /// <summary>
        /// Leaves test mode and hands the target back to its own schedule.
        /// </summary>
        public async Task OnDisappearing()
        {
            var busyPopup = new BusyPopupViewModel(Translator.GetString("StatusMessageConnecting"));
            await BusyPopupHelper.ShowAsync(busyPopup);
            try
            {
                var meshSession = await ConnectAsync();
                busyPopup.Message = Translator.GetString("StatusMessageSettingDeviceProperty");
                await SetSensorPropertyAsync(meshSession, LsPropertyType.TestEnabled, Convert.ToByte(false));
                await meshSession.SendCommandAsync(new BsPrioritySetCommand(TargetAddress, BsActionPriority.Autonomous));
            }
            catch
            {
            }
            finally
            {
                await BusyPopupHelper.HideAsync();
            }
        }

        /// <summary>
        /// Sends the control level to the target once the slider has rested for DebounceTime.
        /// </summary>
        private async void UpdateControlLevel()
        {
            if (!isInitialized)
            {
                return;
            }

            var debounceReference = Interlocked.Increment(ref updateControlLevelDebouncer);
            await Task.Delay(DebounceTime);
            if (updateControlLevelDebouncer != debounceReference)
            {
                return;
            }

            try
            {
                var meshSession = await ConnectAsync();
                await meshSession.SendCommandAsync(new BsActionRequestCommand(TargetAddress, BsActionPriority.Highest, BsActionType.SetLevelDiscrete, controlLevel, ActionTime, false));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads the sensor's realtime value; it becomes the reference that Done returns.
        /// </summary>
        public Command CalibrateCommand => new Command(async () =>
        {
            if (!calibrateSingleTap.TryEnter())
            {
                return;
            }

            var busyPopup = new BusyPopupViewModel(Translator.GetString("StatusMessageConnecting"));
            await BusyPopupHelper.ShowAsync(busyPopup);
            try
            {
                var meshSession = await ConnectAsync();
                busyPopup.Message = Translator.GetString("StatusMessageQueryingRealtimeSensorValue");
                var queryProcess = new RequestResponseProcess<LsPropertyQueryResponseCommand>(
                    meshSession,
                    new LsPropertyQueryRequestCommand(SensorDevice.MeshAddress, LsPropertyType.RealtimeValue),
                    (session, handler) => session.LsPropertyQueryResponseReceived += handler,
                    (session, handler) => session.LsPropertyQueryResponseReceived -= handler,
                    response => response.PropertyType == LsPropertyType.RealtimeValue);
                await queryProcess.NextAsync();
                reference = queryProcess.ResponseCommand.PropertyValue;
                ReferenceValueText = reference.ToString();
                CanExecuteDone = true;
            }
            catch (TimeoutException)
            {
                await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageDeviceNotResponding"));
            }
            catch
            {
            }
            finally
            {
                await BusyPopupHelper.HideAsync();
                calibrateSingleTap.Leave();
            }
        });

        public Command DoneCommand => new Command(() =>
        {
            calibrateTcs.TrySetResult(reference);
            Close();
        });

        public Command CancelCommand => new Command(() =>
        {
            calibrateTcs.TrySetCanceled();
            Close();
        });

        /// <summary>
        /// Completes with the reference on Done; cancelled on Cancel or a failed setup.
        /// </summary>
        public Task<uint> CalibrateTask => calibrateTcs.Task;

        /// <summary>
        /// Connects, or alerts and throws when no session can be had; the sensor's own silence
        /// throws a TimeoutException instead.
        /// </summary>
        private async Task<MeshSession> ConnectAsync()
        {
            var meshSession = await MeshService.EnsureConnected(ConnectionTimeout);
            if (meshSession == null)
            {
                await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageConnectionFailed"));
                throw new Exception();
            }
            return meshSession;
        }

        /// <summary>
        /// Sets one sensor property and waits for its reply; alerts and rethrows when the sensor
        /// does not answer.
        /// </summary>
        private async Task SetSensorPropertyAsync(MeshSession meshSession, LsPropertyType type, uint value)
        {
            try
            {
                await new RequestResponseProcess<LsPropertySetResponseCommand>(
                    meshSession,
                    new LsPropertySetRequestCommand(SensorDevice.MeshAddress, type, value),
                    (session, handler) => session.LsPropertySetResponseReceived += handler,
                    (session, handler) => session.LsPropertySetResponseReceived -= handler,
                    response => response.PropertyType == type).NextAsync();
            }
            catch
            {
                await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageDeviceNotResponding"));
                throw;
            }
        }
    }
}
