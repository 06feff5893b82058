/*
 * Edits one light-interface device's output settings through a list of configuration entries, six
 * of which are bound in the constructor to properties of this view model. LoadConfiguration
 * queries each entry from the device over the mesh session, records the returned values as the
 * undo baseline, mirrors entries that have a DbName into the database, and only then starts
 * tracking edits. SaveConfiguration sends each entry's value back with a set request, stops at the
 * first rejected one, and mirrors the same rows. UndoAllModifications restores from the values
 * recorded by the load, so it needs a completed LoadConfiguration.
 */
using Syrivan.BradeFen;
using Syrivan.BradeFen.Command;
using Syrivan.BradeFen.Process;
using Syrivan.Smart.Common;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.Localization;
using Syrivan.Smart.Models;
using Syrivan.Smart.Services;
using Syrivan.Zdb;
using Syrivan.Zdb.Models;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Syrivan.Smart.ViewModels
{
    public class ManageDeviceConfigureKmLightInterfaceViewModel : ViewModelBase, IManageDeviceConfigureTypeViewModel
    {
        /// <summary>
        /// Passed as the retry count to every query and set process in load and save.
        /// </summary>
        private const int RetryCount = 10;

        private uint outputType;
        private string outputTypeString;
        private bool outputRelayEnabled;
        private double outputVoltageDouble;
        private uint outputFrequency;
        private byte outputLevelMap;
        private string outputLevelMapString;
        private ushort fadeTimeIn;
        private ushort fadeTimeOut;

        /// <summary>
        /// Template entries from DeviceConfigurationHelper; the list order sets the order of mesh
        /// requests in load and save, and load, save, undo and GetConfigurations all walk this same
        /// list.
        /// </summary>
        private List<DeviceLiConfiguration> Configurations;
        /// <summary>
        /// Values read by the last LoadConfiguration, keyed by entry; null until a load runs, and
        /// holding only the entries read before any failure.
        /// </summary>
        private Dictionary<DeviceLiConfiguration, uint> ConfigurationInitialValues;

        public bool IsLoaded { get; private set; }
        public bool IsModified { get; private set; }

        private ZdbContext DbContext => App.GetDbContext();
        public bool IsAdvancedMode => SettingsStorageService.IsAdvancedMode;

        public ZdbDevice DbModel { get; }

        public IList<string> OutputTypes => DeviceConfigurationHelper.LightInterfaceOutputTypes;
        public IList<string> OutputLevelMapTypes => DeviceConfigurationHelper.LightInterfaceOutputLevelMapTypes;

        public uint OutputType
        {
            // Rebuilds the device value from the selected type string and the relay flag, not from
            // the outputType field: the type code goes in the low bits and the relay in bit 24.
            // Example: code 3 with relay on gives 3 | 0x01000000 = 0x01000003.
            get => DeviceConfigurationHelper.ConvertLightInterfaceOutputTypeToLightInterfaceOutput(OutputTypeString) | (System.Convert.ToUInt32(outputRelayEnabled) << 24);
            set
            {
                SetProperty(ref outputType, value);

                var bytes = System.BitConverter.GetBytes(value);

                // BitConverter returns bytes in machine order; reversing them on big-endian hosts
                // makes bytes[0] the least significant byte on every host.
                if (!System.BitConverter.IsLittleEndian)
                {
                    System.Array.Reverse(bytes);
                }

                // Only byte 0 (type) and byte 3 (relay, where any non-zero byte counts as on) are
                // read, so bytes 1 and 2 are not carried to the getter. Example: 0x01000003 gives
                // type code 3 and relay on.
                OutputTypeString = DeviceConfigurationHelper.ConvertLightInterfaceOutputToLightInterfaceOutputType(bytes[0]);
                OutputRelayEnabled = System.Convert.ToBoolean(bytes[3]);
            }
        }

        public string OutputTypeString
        {
            get => outputTypeString;
            set
            {
                SetProperty(ref outputTypeString, value);

                // The four flags below derive from this string, so each change must notify them
                // for bound controls to refresh.
                OnPropertyChanged(nameof(IsOutputTypeNotDisabled));
                OnPropertyChanged(nameof(IsOutputTypeVariableVoltage));
                OnPropertyChanged(nameof(IsOutputTypeVariableFrequency));
                OnPropertyChanged(nameof(IsOutputTypeFadable));
            }
        }

        /// <summary>
        /// These match only when OutputTypeString holds the current Translator text for the named
        /// type; the first three are false outside advanced mode, while IsOutputTypeFadable ignores
        /// the mode.
        /// </summary>
        public bool IsOutputTypeNotDisabled => IsAdvancedMode && OutputTypeString != Translator.GetString("OutputTypeDisabled");
        public bool IsOutputTypeVariableVoltage => IsAdvancedMode && (OutputTypeString == Translator.GetString("OutputTypePwmActiveHigh") || OutputTypeString == Translator.GetString("OutputTypePwmActiveLow") || OutputTypeString == Translator.GetString("OutputTypeLogicActiveHigh") || OutputTypeString == Translator.GetString("OutputTypeLogicActiveLow"));
        public bool IsOutputTypeVariableFrequency => IsAdvancedMode && (OutputTypeString == Translator.GetString("OutputTypePwmActiveHigh") || OutputTypeString == Translator.GetString("OutputTypePwmActiveLow"));
        public bool IsOutputTypeFadable => OutputTypeString == Translator.GetString("OutputTypeAnalogZeroTen") || OutputTypeString == Translator.GetString("OutputTypeAnalogOneTen") || OutputTypeString == Translator.GetString("OutputTypePwmActiveHigh") || OutputTypeString == Translator.GetString("OutputTypePwmActiveLow");

        public bool OutputRelayEnabled
        {
            get => outputRelayEnabled;
            set => SetProperty(ref outputRelayEnabled, value);
        }

        /// <summary>
        /// The device value is in thousandths of a volt, and the UI edits volts. Example: 12500 is
        /// shown as 12.5, and 12.5 is sent back as 12500. The value is rounded to the nearest
        /// thousandth, so 3.3339 is sent as 3334.
        /// </summary>
        public uint OutputVoltage
        {
            get => (uint)System.Math.Round(outputVoltageDouble * 1000);
            set
            {
                // Bypasses SetProperty on OutputVoltageDouble but still raises its notification,
                // so the bound editor shows the new volts.
                outputVoltageDouble = value / 1000.0;
                OnPropertyChanged(nameof(OutputVoltageDouble));
            }
        }

        public double OutputVoltageDouble
        {
            get => outputVoltageDouble;
            set => SetProperty(ref outputVoltageDouble, value);
        }

        public uint OutputFrequency
        {
            get => outputFrequency;
            set => SetProperty(ref outputFrequency, value);
        }

        public byte OutputLevelMap
        {
            // As with OutputType, the getter converts back from the selected name rather than from
            // the outputLevelMap field, so the value reflects the user's choice in the list.
            get => DeviceConfigurationHelper.ConvertLightInterfaceOutputLevelMapTypeToLightInterfaceOutputLevelMap(outputLevelMapString);
            set
            {
                SetProperty(ref outputLevelMap, value);

                OutputLevelMapString = DeviceConfigurationHelper.ConvertLightInterfaceOutputLevelMapToLightInterfaceOutputLevelMapType(value);
            }
        }

        public string OutputLevelMapString
        {
            get => outputLevelMapString;
            set => SetProperty(ref outputLevelMapString, value);
        }

        public ushort FadeTimeIn
        {
            get => fadeTimeIn;
            set => SetProperty(ref fadeTimeIn, value);
        }

        public ushort FadeTimeOut
        {
            get => fadeTimeOut;
            set => SetProperty(ref fadeTimeOut, value);
        }

        public ManageDeviceConfigureKmLightInterfaceViewModel(ZdbDevice dbModel)
        {
            DbModel = dbModel;

            Configurations = DeviceConfigurationHelper.GetLiConfigurationTemplate();

            // Each entry gets a setter that writes a uint into its property and a getter that
            // reads it back; the byte and ushort properties are cast to fit.
            FindConfiguration(LiConfigType.OutputType).SetValue((result) => OutputType = result, () => OutputType);
            FindConfiguration(LiConfigType.OutputVoltage).SetValue((result) => OutputVoltage = result, () => OutputVoltage);
            FindConfiguration(LiConfigType.OutputFrequency).SetValue((result) => OutputFrequency = result, () => OutputFrequency);
            FindConfiguration(LiConfigType.OutputLevelMap).SetValue((result) => OutputLevelMap = (byte)result, () => OutputLevelMap);
            FindConfiguration(LiConfigType.FadeTimeIn).SetValue((result) => FadeTimeIn = (ushort)result, () => FadeTimeIn);
            FindConfiguration(LiConfigType.FadeTimeOut).SetValue((result) => FadeTimeOut = (ushort)result, () => FadeTimeOut);

            DeviceLiConfiguration FindConfiguration(LiConfigType type) => Configurations.Find(x => x.NativeType == type);
        }

        public async Task LoadConfiguration(MeshSession meshSession)
        {
            // A fresh baseline on each load, so values from an earlier load are dropped.
            ConfigurationInitialValues = new Dictionary<DeviceLiConfiguration, uint>();

            try
            {
                foreach (var configuration in Configurations)
                {
                    // One request per entry, each awaited before the next, so the device receives
                    // queries in list order; the predicate ignores responses for other config
                    // types arriving on the shared event.
                    var queryProcess = new RequestResponseProcess<LiConfigQueryResponseCommand>(
                        meshSession,
                        new LiConfigQueryRequestCommand(DbModel.MeshAddress, configuration.NativeType),
                        (session, handler) => session.LiConfigQueryResponseReceived += handler,
                        (session, handler) => session.LiConfigQueryResponseReceived -= handler,
                        response => response.ConfigType == configuration.NativeType,
                        RetryCount,
                        500);

                    await queryProcess.NextAsync();

                    // The device's value becomes both the entry's value and its undo baseline.
                    configuration.Value = queryProcess.ResponseCommand.ConfigValue;

                    ConfigurationInitialValues.Add(configuration, queryProcess.ResponseCommand.ConfigValue);

                    // Entries without a DbName are read from the device but not stored.
                    if (configuration.DbName != null)
                    {
                        // Upsert keyed by DeviceId and Name; Count and First each run the query,
                        // and an added or updated row is only written by SaveChangesAsync in
                        // finally.
                        var records = DbContext.DeviceConfigurations.Where(x => x.DeviceId == DbModel.DeviceId && x.Name == configuration.DbName);

                        if (records.Count() == 0)
                        {
                            var record = new ZdbDeviceConfiguration() { DeviceId = DbModel.DeviceId, Name = configuration.DbName, Value = configuration.Value };
                            await DbContext.DeviceConfigurations.AddAsync(record);
                        }
                        else
                        {
                            var record = records.First();
                            record.Value = configuration.Value;

                            DbContext.DeviceConfigurations.Update(record);
                        }
                    }
                }
            }
            finally
            {
                // Runs even when a query throws, so rows for entries read before the failure are
                // still saved before the exception propagates.
                await DbContext.SaveChangesAsync();
                DbContext.Preload();
            }

            // Skipped when loading throws. Subscribing after the loop means no change raised while
            // loading sets IsModified; a second load adds a second subscription, which only sets
            // the same flag.
            IsLoaded = true;
            this.PropertyChanged += OnModified;
        }

        public async Task<bool> ValidateConfiguration()
        {
            // Yields once and then accepts every configuration, as this type performs no checks.
            await Task.Yield();
            return true;
        }

        /// <summary>
        /// The baseline and IsModified are left unchanged here, so undo after a save still returns
        /// to the values read at load.
        /// </summary>
        public async Task SaveConfiguration(MeshSession meshSession)
        {
            try
            {
                foreach (var configuration in Configurations)
                {
                    // Sends each entry's Value in list order, one awaited request at a time,
                    // matched to its response by config type.
                    var setProcess = new RequestResponseProcess<LiConfigSetResponseCommand>(
                        meshSession,
                        new LiConfigSetRequestCommand(DbModel.MeshAddress, configuration.NativeType, configuration.Value, true),
                        (session, handler) => session.LiConfigSetResponseReceived += handler,
                        (session, handler) => session.LiConfigSetResponseReceived -= handler,
                        response => response.ConfigType == configuration.NativeType,
                        RetryCount,
                        500);

                    await setProcess.NextAsync();

                    // A rejected set ends the loop, so later entries are not sent, but finally
                    // still saves the database rows for entries sent before it.
                    if (!setProcess.ResponseCommand.IsSuccess)
                    {
                        throw new System.Exception("Set request failed");
                    }

                    // Same upsert as in LoadConfiguration, now storing the value just sent to the
                    // device.
                    if (configuration.DbName != null)
                    {
                        var records = DbContext.DeviceConfigurations.Where(x => x.DeviceId == DbModel.DeviceId && x.Name == configuration.DbName);

                        if (records.Count() == 0)
                        {
                            var record = new ZdbDeviceConfiguration() { DeviceId = DbModel.DeviceId, Name = configuration.DbName, Value = configuration.Value };
                            await DbContext.DeviceConfigurations.AddAsync(record);
                        }
                        else
                        {
                            var record = records.First();
                            record.Value = configuration.Value;

                            DbContext.DeviceConfigurations.Update(record);
                        }
                    }
                }
            }
            finally
            {
                await DbContext.SaveChangesAsync();
                DbContext.Preload();
            }
        }

        /// <summary>
        /// Returns a new list of the same entry objects viewed as the base type, so callers see
        /// this model's live values.
        /// </summary>
        public IList<DeviceConfiguration> GetConfigurations() => Configurations.Select(x => (DeviceConfiguration)x).ToList();

        public void UndoAllModifications()
        {
            foreach (var configuration in Configurations)
            {
                // Needs a completed load: before one the dictionary is null, and after a partial
                // load an entry with no baseline throws KeyNotFoundException.
                configuration.Value = ConfigurationInitialValues[configuration];
            }
            // Cleared after the loop, so any PropertyChanged raised while restoring, which sets
            // the flag through OnModified, does not leave it set.
            IsModified = false;
        }

        /// <summary>
        /// Any property change sets the flag; undo clears it once the loaded values are back.
        /// </summary>
        private void OnModified(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            IsModified = true;
        }
    }
}
