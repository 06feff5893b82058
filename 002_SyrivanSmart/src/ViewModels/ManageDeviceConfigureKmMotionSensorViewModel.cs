/*
 * Binds a motion sensor's settings to bindable properties and hosts the target picker that the
 * luminance sensor and switch panels share. The constructor attaches each template entry to a
 * property with a conversion from the device value and a getter for saving. The level is kept as a
 * type choice plus a discrete value, and the saved level is derived from both. Detect queries the
 * sensor's detected model through the base command, Calibrate runs the calibration popup with the
 * current model, device, target and sensitivity and stores the new sensitivity, and target
 * selection goes through SelectTargetAsync.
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
    /// Motion sensor settings of one device. Each template entry is wired to a property, so
    /// assigning a configuration's Value updates the matching property.
    /// </summary>
    public class ManageDeviceConfigureKmMotionSensorViewModel : ManageDeviceConfigurePanelViewModel<DeviceMsConfiguration>
    {
        /// <summary>
        /// Each guard keeps a second tap from starting another popup or sheet while one is still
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

        public IList<string> ModelTypes => DeviceConfigurationHelper.MotionSensorModelTypes;

        private string modelType;
        public string ModelType
        {
            get => modelType;
            set => SetProperty(ref modelType, value);
        }

        private ushort sensitivity;
        public ushort Sensitivity
        {
            get => sensitivity;
            set => SetProperty(ref sensitivity, value);
        }

        private ushort target;
        public ushort Target
        {
            get => target;
            set
            {
                SetProperty(ref target, value);
                OnPropertyChanged(nameof(TargetIcon));
                OnPropertyChanged(nameof(TargetName));
            }
        }

        public string TargetIcon => IconHelper.GetObjectIcon(App.GetActiveZone(), target);
        public string TargetName => MeshHelper.GetObjectName(App.GetActiveZone(), target);

        public IList<string> LevelTypes => DeviceConfigurationHelper.LevelTypes;

        private byte level;
        public byte Level
        {
            // As in the group configuration, the level follows the selected type, and only the
            // discrete type reads the discrete value.
            get => DeviceConfigurationHelper.ConvertLevelTypeToLevel(LevelType) ?? LevelDiscreteValue;
            // A device value is turned into a level type first; only when that type is the
            // discrete one is the value also stored as LevelDiscreteValue, otherwise the discrete
            // value keeps what it had, 100 at first.
            set
            {
                SetProperty(ref level, value);
                // LevelType must be set before the discrete check, because IsLevelTypeDiscrete
                // reads levelType.
                LevelType = DeviceConfigurationHelper.ConvertLevelToLevelType(value);
                if (IsLevelTypeDiscrete)
                {
                    LevelDiscreteValue = value;
                }
            }
        }

        private string levelType;
        public string LevelType
        {
            get => levelType;
            set
            {
                SetProperty(ref levelType, value);
                // IsLevelTypeDiscrete has no field, so bindings to it only refresh through this
                // notice.
                OnPropertyChanged(nameof(IsLevelTypeDiscrete));
            }
        }

        /// <summary>
        /// Compares against the translated label, so it works only while LevelTypes offers that
        /// same translated string.
        /// </summary>
        public bool IsLevelTypeDiscrete => levelType == Translator.GetString("LevelTypeDiscrete");

        /// <summary>
        /// Starts at 100 so that choosing the discrete type before any value is loaded still gives
        /// a level.
        /// </summary>
        private byte levelDiscreteValue = 100;
        public byte LevelDiscreteValue
        {
            get => levelDiscreteValue;
            set => SetProperty(ref levelDiscreteValue, value);
        }

        private ushort time;
        public ushort Time
        {
            get => time;
            set => SetProperty(ref time, value);
        }

        public ManageDeviceConfigureKmMotionSensorViewModel(ZdbDevice dbModel)
            : base(dbModel, DeviceConfigurationHelper.GetMsConfigurationTemplate())
        {
            DeviceMsConfiguration findConfiguration(MsConfigType type) => Configurations.Find((x) => x.NativeType == type);
            findConfiguration(MsConfigType.Enabled).SetValue((result) => Enabled = result != 0, () => Convert.ToUInt32(Enabled));
            findConfiguration(MsConfigType.Model).SetValue((result) => ModelType = DeviceConfigurationHelper.ConvertMsModelToMsModelType((byte)result), () => DeviceConfigurationHelper.ConvertMsModelTypeToMsModel(ModelType));
            // The casts keep the low 16 bits for sensitivity, target and time and the low byte for
            // the level.
            findConfiguration(MsConfigType.Sensitivity).SetValue((result) => Sensitivity = (ushort)result, () => Sensitivity);
            findConfiguration(MsConfigType.Target).SetValue((result) => Target = (ushort)result, () => Target);
            // Saving reads Level's getter, so changing LevelType or LevelDiscreteValue alone
            // changes the saved level even though Level itself was never set.
            findConfiguration(MsConfigType.Level).SetValue((result) => Level = (byte)result, () => Level);
            findConfiguration(MsConfigType.Time).SetValue((result) => Time = (ushort)result, () => Time);
        }

        /// <summary>
        /// Asks the sensor which model it detects and selects it; 0 means none was found.
        /// </summary>
        public Command DetectCommand => DetectModelCommand(async meshSession =>
        {
            var queryProcess = new RequestResponseProcess<MsPropertyQueryResponseCommand>(
                meshSession,
                new MsPropertyQueryRequestCommand(DbModel.MeshAddress, MsPropertyType.DetectedModel),
                (session, handler) => session.MsPropertyQueryResponseReceived += handler,
                (session, handler) => session.MsPropertyQueryResponseReceived -= handler,
                response => response.PropertyType == MsPropertyType.DetectedModel,
                RetryCount,
                500);
            await queryProcess.NextAsync();
            return (byte)queryProcess.ResponseCommand.PropertyValue;
        }, model => ModelType = DeviceConfigurationHelper.ConvertMsModelToMsModelType(model));

        public Command CalibrateCommand => new Command(async () =>
        {
            if (!calibrateSingleTap.TryEnter())
            {
                return;
            }

            try
            {
                // The current sensitivity goes into the popup and its result replaces it; a
                // cancelled popup leaves it unchanged.
                Sensitivity = await CalibrationPopupHelper.ShowKmMotionSensorCalibrationAsync(
                    DeviceConfigurationHelper.ConvertMsModelTypeToMsModel(ModelType), DbModel, Target, Sensitivity);
            }
            catch (TaskCanceledException) { }
            finally
            {
                calibrateSingleTap.Leave();
            }
        });

        public Command TargetSelectCommand => new Command(async () =>
        {
            if (!targetSelectSingleTap.TryEnter())
            {
                return;
            }

            Target = await SelectTargetAsync(Target);
            targetSelectSingleTap.Leave();
        });

        /// <summary>
        /// Lets the user pick a sensor or switch target: this device (0), all (0xFFFF), a group or
        /// a device. A cancelled choice keeps the current target.
        /// </summary>
        internal static async Task<ushort> SelectTargetAsync(ushort target)
        {
            // The action sheet returns the label of the chosen button, and the labels below are
            // compared against the same translated strings that are passed here.
            var action = await ActionSheetService.DisplayAsync(
                Translator.GetString("ActionTitleSelectTarget"),
                Translator.GetString("ButtonCancel"),
                null,
                Translator.GetString("ButtonSelf"),
                Translator.GetString("ButtonAll"),
                Translator.GetString("ButtonGroup"),
                Translator.GetString("ButtonDevice"));
            try
            {
                if (action == Translator.GetString("ButtonSelf"))
                {
                    return 0;
                }
                if (action == Translator.GetString("ButtonAll"))
                {
                    return ushort.MaxValue;
                }
                // The group and device pickers report a cancel as TaskCanceledException, which is
                // caught below so the current target is kept.
                if (action == Translator.GetString("ButtonGroup"))
                {
                    return (await SelectPopupHelper.ShowGroupSelectAsync(new GroupSelectPopupViewModel(), true)).MeshAddress;
                }
                if (action == Translator.GetString("ButtonDevice"))
                {
                    return (await SelectPopupHelper.ShowDeviceSelectAsync(new DeviceSelectPopupViewModel(), true)).MeshAddress;
                }
            }
            catch (TaskCanceledException) { }
            // Also reached for the cancel button or any answer that matches none of the four
            // labels.
            return target;
        }
    }
}
