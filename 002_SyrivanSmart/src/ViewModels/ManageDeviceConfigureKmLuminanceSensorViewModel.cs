/*
 * Binds a luminance sensor's settings to bindable properties. The constructor attaches each
 * template entry to one property, with a conversion from the device value and a getter that gives
 * the value back for saving. The base class loads, saves and undoes those entries, and any
 * property change after loading marks the panel modified. Detect asks the sensor for its detected
 * model through the base command. Calibrate opens the calibration popup with the current model,
 * device and target and stores the reference it returns. Target selection reuses the motion
 * sensor's static picker.
 */
using Syrivan.BradeFen;
using Syrivan.BradeFen.Command;
using Syrivan.BradeFen.Process;
using Syrivan.Smart.Common;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.Localization;
using Syrivan.Smart.Models;
using Syrivan.Smart.Services;
using Syrivan.Zdb.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Syrivan.Smart.ViewModels
{
    /// <summary>
    /// Luminance sensor settings of one device, wired to the template entries like the motion
    /// sensor panel.
    /// </summary>
    public class ManageDeviceConfigureKmLuminanceSensorViewModel : ManageDeviceConfigurePanelViewModel<DeviceLsConfiguration>
    {
        /// <summary>
        /// Each guard keeps a second tap from opening another popup or sheet while one is still
        /// open.
        /// </summary>
        private SingleTapEnforcer calibrateSingleTap = new SingleTapEnforcer();
        private SingleTapEnforcer targetSelectSingleTap = new SingleTapEnforcer();

        private bool enabled;
        public bool Enabled
        {
            get => enabled;
            set => SetProperty(ref enabled, value);
        }

        public IList<string> ModelTypes => DeviceConfigurationHelper.LuminanceSensorModelTypes;

        private string modelType;
        public string ModelType
        {
            get => modelType;
            set => SetProperty(ref modelType, value);
        }

        private uint reference;
        public uint Reference
        {
            get => reference;
            set => SetProperty(ref reference, value);
        }

        /// <summary>
        /// The zero level transition is on while the threshold is not 0; switching it on with no
        /// threshold seeds the smallest one.
        /// </summary>
        public bool ZeroLevelTransitionEnabled
        {
            // This property has no field of its own. Threshold 0 with the switch set on gives
            // Max(0, 1) = 1, and a threshold of 40 stays at 40. Setting it off writes 0, so the
            // earlier threshold is lost.
            get => threshold != 0;
            set => Threshold = value ? Math.Max(threshold, 1) : 0;
        }

        private uint threshold;
        public uint Threshold
        {
            get => threshold;
            set
            {
                SetProperty(ref threshold, value);
                // Raised here because ZeroLevelTransitionEnabled is derived from threshold;
                // without it, a loaded or edited threshold would leave a bound switch showing a
                // stale state.
                OnPropertyChanged(nameof(ZeroLevelTransitionEnabled));
            }
        }

        private uint hysteresis;
        public uint Hysteresis
        {
            get => hysteresis;
            set => SetProperty(ref hysteresis, value);
        }

        private uint interval;
        public uint Interval
        {
            get => interval;
            set => SetProperty(ref interval, value);
        }

        private ushort target;
        public ushort Target
        {
            get => target;
            set
            {
                SetProperty(ref target, value);
                // Icon and name are computed from the active zone on each read, so they must be
                // re-announced whenever the target changes.
                OnPropertyChanged(nameof(TargetIcon));
                OnPropertyChanged(nameof(TargetName));
            }
        }

        public string TargetIcon => IconHelper.GetObjectIcon(App.GetActiveZone(), target);
        public string TargetName => MeshHelper.GetObjectName(App.GetActiveZone(), target);

        public ManageDeviceConfigureKmLuminanceSensorViewModel(ZdbDevice dbModel)
            : base(dbModel, DeviceConfigurationHelper.GetLsConfigurationTemplate())
        {
            // List.Find returns null when no entry matches, so the template must contain every
            // type looked up below.
            DeviceLsConfiguration findConfiguration(LsConfigType type) => Configurations.Find((x) => x.NativeType == type);
            // Any non-zero device value reads as enabled; saving writes back 1 or 0.
            findConfiguration(LsConfigType.Enabled).SetValue((result) => Enabled = result != 0, () => Convert.ToUInt32(Enabled));
            // The device value is cut to its low byte before it is converted to a model name.
            findConfiguration(LsConfigType.Model).SetValue((result) => ModelType = DeviceConfigurationHelper.ConvertLsModelToLsModelType((byte)result), () => DeviceConfigurationHelper.ConvertLsModelTypeToLsModel(ModelType));
            findConfiguration(LsConfigType.Reference).SetValue((result) => Reference = result, () => Reference);
            findConfiguration(LsConfigType.Threshold).SetValue((result) => Threshold = result, () => Threshold);
            findConfiguration(LsConfigType.Hysteresis).SetValue((result) => Hysteresis = result, () => Hysteresis);
            findConfiguration(LsConfigType.Interval).SetValue((result) => Interval = result, () => Interval);
            // Only the low 16 bits of the device value are kept as the target address.
            findConfiguration(LsConfigType.Target).SetValue((result) => Target = (ushort)result, () => Target);
        }

        /// <summary>
        /// Asks the sensor which model it detects and selects it; 0 means none was found.
        /// </summary>
        public Command DetectCommand => DetectModelCommand(async meshSession =>
        {
            // The predicate accepts only replies for DetectedModel, so replies about other
            // properties arriving on the same event do not complete this query.
            var queryProcess = new RequestResponseProcess<LsPropertyQueryResponseCommand>(
                meshSession,
                new LsPropertyQueryRequestCommand(DbModel.MeshAddress, LsPropertyType.DetectedModel),
                (session, handler) => session.LsPropertyQueryResponseReceived += handler,
                (session, handler) => session.LsPropertyQueryResponseReceived -= handler,
                response => response.PropertyType == LsPropertyType.DetectedModel,
                RetryCount,
                500);
            await queryProcess.NextAsync();
            // Cut to a byte; the base command treats 0 as no model detected.
            return (byte)queryProcess.ResponseCommand.PropertyValue;
        }, model => ModelType = DeviceConfigurationHelper.ConvertLsModelToLsModelType(model));

        public Command CalibrateCommand => new Command(async () =>
        {
            if (!calibrateSingleTap.TryEnter())
            {
                return;
            }

            try
            {
                // A cancelled popup surfaces as TaskCanceledException, which leaves Reference as
                // it was.
                Reference = await CalibrationPopupHelper.ShowKmLuminanceSensorCalibrationAsync(
                    DeviceConfigurationHelper.ConvertLsModelTypeToLsModel(ModelType), DbModel, Target);
            }
            catch (TaskCanceledException) { }
            finally
            {
                // Released in finally so an exception other than cancellation still frees the
                // guard.
                calibrateSingleTap.Leave();
            }
        });

        public Command TargetSelectCommand => new Command(async () =>
        {
            if (!targetSelectSingleTap.TryEnter())
            {
                return;
            }

            // The picker returns the current target when the user cancels, so the assignment keeps
            // the value but still refreshes the icon and name.
            Target = await ManageDeviceConfigureKmMotionSensorViewModel.SelectTargetAsync(Target);
            targetSelectSingleTap.Leave();
        });
    }
}
