/*
 * Reads and writes a light device's settings over a mesh session and shows them as bindable
 * properties. The constructor takes a template list of configuration entries and links each one to
 * a property through a write delegate and a read delegate. LoadConfiguration queries the device
 * for each entry in turn, records the reply as the initial value and copies named entries into the
 * database. SaveConfiguration sends every entry back and saves the named ones again. Once a load
 * has finished, property changes mark the model as modified, and UndoAllModifications restores the
 * values recorded at load.
 */
namespace Syrivan.Smart.ViewModels
{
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
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Threading.Tasks;

    public class ManageDeviceConfigureKmLightViewModel : ViewModelBase, IManageDeviceConfigureTypeViewModel
    {
        /// <summary>
        /// Load and save both use this retry count, and each request attempt waits a response
        /// timeout of 500.
        /// </summary>
        private const int RetryCount = 10;
        private uint outputType;
        private string outputTypeChAString;
        private string outputTypeChBString;
        private string outputTypeChCString;
        private string outputTypeChDString;
        private uint outputPwmFrequency;
        private byte outputLevelMap;
        private string outputLevelMapString;
        private ushort fadeTimeIn;
        private ushort fadeTimeOut;
        /// <summary>
        /// Built from the configuration template in the constructor. Load, save, undo and
        /// GetConfigurations all go through the entries in this list's order.
        /// </summary>
        private List<DeviceLtConfiguration> Configurations = null;
        /// <summary>
        /// Created again on each LoadConfiguration and filled with one value per entry as replies
        /// come back. A load that fails partway leaves only the entries that were read before the
        /// failure.
        /// </summary>
        private Dictionary<DeviceLtConfiguration, uint> ConfigurationInitialValues = null;
        public bool IsLoaded { get; private set; }
        public bool IsModified { get; private set; }
        private ZdbContext DbContext => App.GetDbContext();
        public bool IsAdvancedMode => SettingsStorageService.IsAdvancedMode;
        public ZdbDevice DbModel { get; }
        public System.Collections.Generic.IList<string> OutputTypes => DeviceConfigurationHelper.LightOutputTypes;
        public System.Collections.Generic.IList<string> OutputLevelMapTypes => DeviceConfigurationHelper.LightOutputLevelMapTypes;
        public uint OutputType
        {
            // Rebuilt from the four channel strings on every read, with channel A in the lowest
            // byte and D in the highest. A cast binds tighter than a shift, so each part becomes a
            // uint before it moves to its byte.
            get => DeviceConfigurationHelper.ConvertLightOutputTypeToLightOutput(OutputTypeChAString)
                | (uint)DeviceConfigurationHelper.ConvertLightOutputTypeToLightOutput(OutputTypeChBString) << 8
                | (uint)DeviceConfigurationHelper.ConvertLightOutputTypeToLightOutput(OutputTypeChCString) << 16
                | (uint)DeviceConfigurationHelper.ConvertLightOutputTypeToLightOutput(OutputTypeChDString) << 24;
            set
            {
                SetProperty(ref outputType, value);
                // BitConverter writes in machine byte order, so the reverse on big-endian machines
                // keeps buffer[0] as the least significant byte. For example, 0x04030201 gives
                // bytes 1, 2, 3 and 4 to channels A, B, C and D.
                byte[] buffer = BitConverter.GetBytes(value);
                if (!BitConverter.IsLittleEndian)
                {
                    Array.Reverse(buffer);
                }
                OutputTypeChAString = DeviceConfigurationHelper.ConvertLightOutputToLightOutputType(buffer[0]);
                OutputTypeChBString = DeviceConfigurationHelper.ConvertLightOutputToLightOutputType(buffer[1]);
                OutputTypeChCString = DeviceConfigurationHelper.ConvertLightOutputToLightOutputType(buffer[2]);
                OutputTypeChDString = DeviceConfigurationHelper.ConvertLightOutputToLightOutputType(buffer[3]);
            }
        }
        public string OutputTypeChAString
        {
            get => outputTypeChAString;
            set
            {
                SetProperty(ref outputTypeChAString, value);
                // Both flags below are derived from all four channel strings, so a change on any
                // channel has to notify them.
                OnPropertyChanged(nameof(IsOutputTypePwm));
                OnPropertyChanged(nameof(IsOutputTypeFadable));
            }
        }
        public string OutputTypeChBString
        {
            get => outputTypeChBString;
            set
            {
                SetProperty(ref outputTypeChBString, value);
                OnPropertyChanged(nameof(IsOutputTypePwm));
                OnPropertyChanged(nameof(IsOutputTypeFadable));
            }
        }
        public string OutputTypeChCString
        {
            get => outputTypeChCString;
            set
            {
                SetProperty(ref outputTypeChCString, value);
                OnPropertyChanged(nameof(IsOutputTypePwm));
                OnPropertyChanged(nameof(IsOutputTypeFadable));
            }
        }
        public string OutputTypeChDString
        {
            get => outputTypeChDString;
            set
            {
                SetProperty(ref outputTypeChDString, value);
                OnPropertyChanged(nameof(IsOutputTypePwm));
                OnPropertyChanged(nameof(IsOutputTypeFadable));
            }
        }
        public bool IsOutputTypePwm
        {
            get
            {
                // The test compares against localized display strings, so the channel strings must
                // come from the same Translator to match.
                bool isOutputTypePwm(string outputTypeString) => outputTypeString == Translator.GetString("OutputTypePwmActiveHigh") || outputTypeString == Translator.GetString("OutputTypePwmActiveLow");
                // True only in advanced mode and only when at least one channel is set to one of
                // the two PWM types.
                return IsAdvancedMode && (isOutputTypePwm(OutputTypeChAString) || isOutputTypePwm(OutputTypeChBString) || isOutputTypePwm(OutputTypeChCString) || isOutputTypePwm(OutputTypeChDString));
            }
        }
        public bool IsOutputTypeFadable
        {
            get
            {
                bool isOutputTypeFadable(string outputTypeString) => outputTypeString == Translator.GetString("OutputTypePwmActiveHigh") || outputTypeString == Translator.GetString("OutputTypePwmActiveLow");
                // Uses the same two-type test as IsOutputTypePwm but ignores advanced mode.
                return isOutputTypeFadable(OutputTypeChAString) || isOutputTypeFadable(OutputTypeChBString) || isOutputTypeFadable(OutputTypeChCString) || isOutputTypeFadable(OutputTypeChDString);
            }
        }
        public uint OutputPwmFrequency
        {
            get => outputPwmFrequency;
            set => SetProperty(ref outputPwmFrequency, value);
        }
        public byte OutputLevelMap
        {
            // Taken from the display string rather than the stored byte, so a value chosen in the
            // list is what gets read back.
            get => DeviceConfigurationHelper.ConvertLightOutputLevelMapTypeToLightOutputLevelMap(outputLevelMapString);
            set
            {
                SetProperty(ref outputLevelMap, value);
                // Keeps the display string in step when a byte arrives from the device.
                OutputLevelMapString = DeviceConfigurationHelper.ConvertLightOutputLevelMapToLightOutputLevelMapType(value);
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
        public ManageDeviceConfigureKmLightViewModel(ZdbDevice dbModel)
        {
            // List.Find returns null when no entry has that type, so the calls below throw if the
            // template lacks any of these five types.
            DeviceLtConfiguration findConfiguration(LtConfigType type) => Configurations.Find((x) => x.NativeType == type);
            DbModel = dbModel;
            Configurations = DeviceConfigurationHelper.GetLtConfigurationTemplate();
            findConfiguration(LtConfigType.OutputType).SetValue((result) => OutputType = result, () => OutputType);
            findConfiguration(LtConfigType.OutputPwmFrequency).SetValue((result) => OutputPwmFrequency = result, () => OutputPwmFrequency);
            // The read value is a uint, and the unchecked cast keeps only the low bits. For
            // example, 0x1234 becomes 0x34 here, and 0x12345 becomes 0x2345 for the ushort fade
            // times.
            findConfiguration(LtConfigType.OutputLevelMap).SetValue((result) => OutputLevelMap = (byte)result, () => OutputLevelMap);
            findConfiguration(LtConfigType.FadeTimeIn).SetValue((result) => FadeTimeIn = (ushort)result, () => FadeTimeIn);
            findConfiguration(LtConfigType.FadeTimeOut).SetValue((result) => FadeTimeOut = (ushort)result, () => FadeTimeOut);
        }

        #region Load And Save

        public async Task LoadConfiguration(MeshSession meshSession)
        {
            // A fresh dictionary on each load means the undo baseline is whatever the most recent
            // load read.
            ConfigurationInitialValues = new Dictionary<DeviceLtConfiguration, uint>();
            try
            {
                foreach (var configuration in Configurations)
                {
                    // Queries run one at a time. The validator ignores replies for other config
                    // types, so a late reply to an earlier query is not taken as this one's
                    // answer.
                    var queryProcess = new RequestResponseProcess<LtConfigQueryResponseCommand>(
                        session: meshSession,
                        requestCommand: new LtConfigQueryRequestCommand(
                            destinationAddress: DbModel.MeshAddress,
                            configType: configuration.NativeType),
                        subscribeAction: (session, handler) => session.LtConfigQueryResponseReceived += handler,
                        unsubscribeAction: (session, handler) => session.LtConfigQueryResponseReceived -= handler,
                        responseValidator: (response) => response.ConfigType == configuration.NativeType,
                        retryCount: RetryCount,
                        responseTimeout: 500
                    );
                    await queryProcess.NextAsync();
                    // Setting Value here happens before the PropertyChanged subscription below, so
                    // loaded values do not mark the model as modified.
                    configuration.Value = queryProcess.ResponseCommand.ConfigValue;
                    ConfigurationInitialValues.Add(configuration, queryProcess.ResponseCommand.ConfigValue);
                    // Entries without a DbName are only kept on the device and in memory.
                    if(configuration.DbName != null)
                    {
                        var query = DbContext.DeviceConfigurations.Where(x => x.DeviceId == DbModel.DeviceId && x.Name == configuration.DbName);
                        // Upsert by device and name: a new row is added when none exists,
                        // otherwise the first match is updated.
                        if(query.Count() == 0)
                        {
                            var dbConfiguration = new ZdbDeviceConfiguration
                            {
                                DeviceId = DbModel.DeviceId,
                                Name = configuration.DbName,
                                Value = configuration.Value
                            };
                            await DbContext.DeviceConfigurations.AddAsync(dbConfiguration);
                        }
                        else
                        {
                            var dbConfiguration = query.First();
                            dbConfiguration.Value = configuration.Value;
                            DbContext.DeviceConfigurations.Update(dbConfiguration);
                        }
                    }
                }
            }
            finally
            {
                // Runs even when a query fails, so database rows already staged for earlier
                // entries are still saved before the exception propagates.
                await DbContext.SaveChangesAsync();
                DbContext.Preload();
            }
            // Reached only when every query succeeded.
            IsLoaded = true;
            // Subscribes on every successful load, so repeated loads add duplicate handlers. Any
            // property change after this point sets IsModified; undo clears it.
            PropertyChanged += OnModified;
        }
        public async Task<bool> ValidateConfiguration()
        {
            // Task.Yield makes the method return to the caller before it completes. The result is
            // always true.
            await Task.Yield();
            return true;
        }
        public async Task SaveConfiguration(MeshSession meshSession)
        {
            try
            {
                foreach (var configuration in Configurations)
                {
                    // Every configuration is written, changed or not. response asks the
                    // device to reply so that success can be checked.
                    var setProcess = new RequestResponseProcess<LtConfigSetResponseCommand>(
                        session: meshSession,
                        requestCommand: new LtConfigSetRequestCommand(
                            destinationAddress: DbModel.MeshAddress,
                            configType: configuration.NativeType,
                            configValue: configuration.Value,
                            response: true),
                        subscribeAction: (session, handler) => session.LtConfigSetResponseReceived += handler,
                        unsubscribeAction: (session, handler) => session.LtConfigSetResponseReceived -= handler,
                        responseValidator: (response) => response.ConfigType == configuration.NativeType,
                        retryCount: RetryCount,
                        responseTimeout: 500
                    );
                    await setProcess.NextAsync();
                    // The first failed set stops the loop. Entries sent before it keep their new
                    // values on the device.
                    if (!setProcess.ResponseCommand.IsSuccess)
                    {
                        throw new Exception("Set request failed");
                    }
                    // Uses the same upsert as LoadConfiguration, so the database row ends up
                    // matching the value just accepted by the device.
                    if (configuration.DbName != null)
                    {
                        var query = DbContext.DeviceConfigurations.Where(x => x.DeviceId == DbModel.DeviceId && x.Name == configuration.DbName);
                        if (query.Count() == 0)
                        {
                            var dbConfiguration = new ZdbDeviceConfiguration
                            {
                                DeviceId = DbModel.DeviceId,
                                Name = configuration.DbName,
                                Value = configuration.Value
                            };
                            await DbContext.DeviceConfigurations.AddAsync(dbConfiguration);
                        }
                        else
                        {
                            var dbConfiguration = query.First();
                            dbConfiguration.Value = configuration.Value;
                            DbContext.DeviceConfigurations.Update(dbConfiguration);
                        }
                    }
                }
            }
            finally
            {
                // Saves the rows staged so far even after a failed set or a thrown exception.
                // IsModified and the initial values are not changed by a save.
                await DbContext.SaveChangesAsync();
                DbContext.Preload();
            }
        }

        #endregion

        /// <summary>
        /// Returns a new list holding the same entry objects, so changes made through it affect
        /// this model.
        /// </summary>
        public IList<DeviceConfiguration> GetConfigurations() => Configurations.Select<DeviceLtConfiguration, DeviceConfiguration>(x => x).ToList();

        /// <summary>
        /// Needs a prior LoadConfiguration, otherwise ConfigurationInitialValues is null. Setting
        /// the values re-raises change notifications, so IsModified is cleared afterwards.
        /// </summary>
        public void UndoAllModifications()
        {
            foreach(var configuration in Configurations)
            {
                // If the last load failed partway, entries that were never read are missing from
                // the dictionary, and this indexer throws KeyNotFoundException.
                configuration.Value = ConfigurationInitialValues[configuration];
            }
            IsModified = false;
        }

        /// <summary>
        /// Any notification sets the flag, including the derived ones raised by the channel
        /// setters. IsModified itself raises no notification.
        /// </summary>
        private void OnModified(object sender, PropertyChangedEventArgs e) => IsModified = true;
    }
}
