/*
 * Holds the editable level and timing settings of one mesh device, reading them from the device
 * and writing them back over a MeshSession. The constructor takes a configuration template and
 * ties each entry to one bindable property through a setter and getter pair, so entry values and
 * properties track each other. LoadConfiguration queries every entry in turn, keeps what the
 * device returned as the undo baseline, and mirrors entries that have a database name into stored
 * device configuration rows; only after that does it start tracking edits. SaveConfiguration sends
 * every entry's value to the device and updates the same rows, and UndoAllModifications needs a
 * completed load.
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
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Syrivan.Smart.ViewModels
{
    public class ManageDeviceConfigureKmBaseViewModel : ViewModelBase, IManageDeviceConfigureTypeViewModel
    {
        /// <summary>
        /// Passed to every query and set request process, in both LoadConfiguration and
        /// SaveConfiguration.
        /// </summary>
        private const int RetryCount = 10;

        public bool IsLoaded { get; private set; }
        public bool IsModified { get; private set; }

        public bool IsAdvancedMode => SettingsStorageService.IsAdvancedMode;

        private ZdbContext DbContext => App.GetDbContext();

        public ZdbDevice DbModel { get; }

        private byte levelMinimum;

        public byte LevelMinimum
        {
            get => levelMinimum;
            set => SetProperty(ref levelMinimum, value);
        }

        private byte levelMaximum;

        public byte LevelMaximum
        {
            get => levelMaximum;
            set => SetProperty(ref levelMaximum, value);
        }

        private byte levelIdle;

        public byte LevelIdle
        {
            get => levelIdle;
            set => SetProperty(ref levelIdle, value);
        }

        /// <summary>
        /// A LevelInterimTime of zero means interim is off, so this flag has no field of its own.
        /// Turning it on when the time is zero puts in a default of 60. For example, time 0, set
        /// true: the time becomes 60 and the getter returns true. Turning it off zeroes the time
        /// without raising a LevelInterimTime change.
        /// </summary>
        public bool LevelInterimEnabled
        {
            set
            {
                if (value)
                {
                    if (levelInterimTime == 0)
                    {
                        levelInterimTime = 60;
                        OnPropertyChanged(nameof(LevelInterimTime));
                    }
                    OnPropertyChanged(nameof(LevelInterimEnabled));
                }
                else
                {
                    levelInterimTime = 0;
                    OnPropertyChanged(nameof(LevelInterimEnabled));
                }
            }
            get => levelInterimTime != 0;
        }

        private byte levelInterim;

        public byte LevelInterim
        {
            get => levelInterim;
            set => SetProperty(ref levelInterim, value);
        }

        private ushort levelInterimTime;

        public ushort LevelInterimTime
        {
            get => levelInterimTime;
            // Writes the field even when unchanged and raises LevelInterimTime only for non-zero
            // values, but always raises LevelInterimEnabled, so a device value of 0 shows as
            // interim disabled.
            set
            {
                levelInterimTime = value;

                if (value != 0)
                {
                    OnPropertyChanged(nameof(LevelInterimTime));
                }

                OnPropertyChanged(nameof(LevelInterimEnabled));
            }
        }

        private byte levelActive;

        public byte LevelActive
        {
            get => levelActive;
            set => SetProperty(ref levelActive, value);
        }

        private byte levelInitial;
        private string levelInitialType;

        public IList<string> LevelInitialTypes => DeviceConfigurationHelper.LevelTypesWithoutInterim;

        public byte LevelInitial
        {
            // The level comes from the selected type when the helper maps that type to a fixed
            // level; otherwise the type is discrete and the separately edited discrete value is
            // used. The levelInitial field is written by the setter but never read here.
            get
            {
                byte? level = DeviceConfigurationHelper.ConvertLevelTypeToLevel(LevelInitialType);
                if (level.HasValue)
                {
                    return level.Value;
                }
                else
                {
                    return LevelInitialDiscreteValue;
                }
            }
            // Splits a raw level into a type and, for the discrete type only, a discrete value, so
            // the getter can rebuild the same level from those two.
            set
            {
                SetProperty(ref levelInitial, value);
                LevelInitialType = DeviceConfigurationHelper.ConvertLevelToLevelType(value);
                if (IsLevelInitialTypeDiscrete)
                {
                    LevelInitialDiscreteValue = value;
                }
            }
        }

        public string LevelInitialType
        {
            get => levelInitialType;
            set
            {
                SetProperty(ref levelInitialType, value);
                OnPropertyChanged(nameof(IsLevelInitialTypeDiscrete));
                OnPropertyChanged(nameof(IsLevelInitialTypeNotIdle));
            }
        }

        public bool IsLevelInitialTypeDiscrete
        {
            // The type is kept as translated display text, so this test holds only when the
            // helper's level type strings are the same translated text.
            get => levelInitialType == Translator.GetString("LevelTypeDiscrete");
        }

        private byte levelInitialDiscreteValue = 100;
        public byte LevelInitialDiscreteValue
        {
            get => levelInitialDiscreteValue;
            set => SetProperty(ref levelInitialDiscreteValue, value);
        }

        public bool IsLevelInitialTypeNotIdle
        {
            get => levelInitialType != Translator.GetString("LevelTypeIdle");
        }

        /// <summary>
        /// 0xFFFF marks the initial time as not set; any other value is a real time and is also
        /// remembered in LevelInitialTimeValue.
        /// </summary>
        private ushort levelInitialTime = 60;
        public ushort LevelInitialTime
        {
            get => levelInitialTime;
            // Writes the field without SetProperty, raising only LevelInitialTimeSet. Copying a
            // real time into LevelInitialTimeValue keeps it available for when the checkbox is
            // turned back on.
            set
            {
                levelInitialTime = value;

                if (value != 0xFFFF)
                {
                    LevelInitialTimeValue = value;
                }

                OnPropertyChanged(nameof(LevelInitialTimeSet));
            }
        }

        /// <summary>
        /// Toggling never loses the remembered time. For example, time 120: set false gives 0xFFFF
        /// while LevelInitialTimeValue stays 120; set true gives 120 again.
        /// </summary>
        public bool LevelInitialTimeSet
        {
            set
            {
                if (value)
                {
                    levelInitialTime = levelInitialTimeValue;
                }
                else
                {
                    levelInitialTime = 0xFFFF;
                }

                OnPropertyChanged(nameof(LevelInitialTimeSet));
            }
            get => levelInitialTime != 0xFFFF;
        }

        private ushort levelInitialTimeValue = 60;

        public ushort LevelInitialTimeValue
        {
            get => levelInitialTimeValue;
            // Editing the value also makes it the current initial time, which turns
            // LevelInitialTimeSet on, though no change is raised for LevelInitialTime or
            // LevelInitialTimeSet.
            set
            {
                SetProperty(ref levelInitialTimeValue, value);
                levelInitialTime = value;
            }
        }

        private List<DeviceBsConfiguration> Configurations;

        /// <summary>
        /// Values read from the device in the last load, keyed by template entry;
        /// UndoAllModifications restores from here.
        /// </summary>
        private Dictionary<DeviceBsConfiguration, uint> ConfigurationInitialValues;

        public ManageDeviceConfigureKmBaseViewModel(ZdbDevice dbModel)
        {
            DbModel = dbModel;

            Configurations = DeviceConfigurationHelper.GetBsConfigurationTemplate();

            // List.Find returns null when the template has no entry of a type, so the template
            // must contain all eight types bound below or the constructor throws.
            DeviceBsConfiguration findConfiguration(BsConfigType type)
                => Configurations.Find(x => x.NativeType == type);

            // Each entry gets a setter that casts the raw value to the property's width and a
            // getter that reads the property back.
            findConfiguration(BsConfigType.LevelMinimum).SetValue(result => LevelMinimum = (byte)result, () => LevelMinimum);
            findConfiguration(BsConfigType.LevelMaximum).SetValue(result => LevelMaximum = (byte)result, () => LevelMaximum);
            findConfiguration(BsConfigType.LevelIdle).SetValue(result => LevelIdle = (byte)result, () => LevelIdle);

            findConfiguration(BsConfigType.LevelInterim).SetValue(result => LevelInterim = (byte)result, () => LevelInterim);
            findConfiguration(BsConfigType.LevelInterimTime).SetValue(result => LevelInterimTime = (ushort)result, () => LevelInterimTime);
            findConfiguration(BsConfigType.LevelActive).SetValue(result => LevelActive = (byte)result, () => LevelActive);

            findConfiguration(BsConfigType.LevelInitial).SetValue(result => LevelInitial = (byte)result, () => LevelInitial);
            findConfiguration(BsConfigType.LevelInitialTime).SetValue(result => LevelInitialTime = (ushort)result, () => LevelInitialTime);
        }

        public async Task LoadConfiguration(MeshSession meshSession)
        {
            // Rebuilt on every load so the undo baseline is the latest device state.
            ConfigurationInitialValues = new Dictionary<DeviceBsConfiguration, uint>();

            try
            {
                foreach (DeviceBsConfiguration configuration in Configurations)
                {
                    RequestResponseProcess<BsConfigQueryResponseCommand> queryProcess = new RequestResponseProcess<BsConfigQueryResponseCommand>(
                        meshSession, new BsConfigQueryRequestCommand(DbModel.MeshAddress, configuration.NativeType),
                        (session, handler) => session.BsConfigQueryResponseReceived += handler,
                        (session, handler) => session.BsConfigQueryResponseReceived -= handler,
                        response => response.ConfigType == configuration.NativeType, RetryCount, 500);

                    // Queries run one at a time, each waiting for a response whose type matches
                    // this entry before the next starts.
                    await queryProcess.NextAsync();

                    // Setting Value goes through the bound setter, so the property shows the
                    // device value.
                    configuration.Value = queryProcess.ResponseCommand.ConfigValue;
                    ConfigurationInitialValues.Add(configuration, queryProcess.ResponseCommand.ConfigValue);

                    // Entries without a database name are kept only on the device.
                    if (configuration.DbName != null)
                    {
                        // Adds a row for this device and name if none exists, otherwise overwrites
                        // the first match.
                        IEnumerable<ZdbDeviceConfiguration> dbConfigurations = DbContext.DeviceConfigurations.Where(x => x.DeviceId == DbModel.DeviceId && x.Name == configuration.DbName);

                        if (dbConfigurations.Count() == 0)
                        {
                            ZdbDeviceConfiguration newDbConfiguration = new ZdbDeviceConfiguration
                            {
                                DeviceId = DbModel.DeviceId,
                                Name = configuration.DbName,
                                Value = configuration.Value
                            };

                            await DbContext.DeviceConfigurations.AddAsync(newDbConfiguration);
                        }
                        else
                        {
                            ZdbDeviceConfiguration dbConfiguration = dbConfigurations.First();
                            dbConfiguration.Value = configuration.Value;
                            DbContext.DeviceConfigurations.Update(dbConfiguration);
                        }
                    }
                }
            }
            finally
            {
                // Runs even when a query fails, so rows for entries read before the failure are
                // still saved and preloaded.
                await DbContext.SaveChangesAsync();

                DbContext.Preload();
            }

            // Reached only when every query succeeded. Subscribing after the loop keeps the
            // property changes made while loading from counting as edits.
            IsLoaded = true;

            PropertyChanged += OnModified;
        }

        public async Task<bool> ValidateConfiguration()
        {
            // Yields so callers always get a real asynchronous completion; every configuration is
            // accepted.
            await Task.Yield();

            return true;
        }

        public async Task SaveConfiguration(MeshSession meshSession)
        {
            try
            {
                foreach (DeviceBsConfiguration configuration in Configurations)
                {
                    // Each entry is sent as its current Value, which the bound getter keeps in
                    // step with the property.
                    RequestResponseProcess<BsConfigSetResponseCommand> setProcess = new RequestResponseProcess<BsConfigSetResponseCommand>(
                        meshSession, new BsConfigSetRequestCommand(DbModel.MeshAddress, configuration.NativeType, configuration.Value, true),
                        (session, handler) => session.BsConfigSetResponseReceived += handler,
                        (session, handler) => session.BsConfigSetResponseReceived -= handler,
                        response => response.ConfigType == configuration.NativeType, RetryCount, 500);

                    await setProcess.NextAsync();

                    // A rejected set stops the loop before this entry's row is written; entries
                    // already sent stay changed on the device, and the finally block still saves
                    // their rows.
                    if (!setProcess.ResponseCommand.IsSuccess)
                    {
                        throw new Exception("Set request failed");
                    }

                    if (configuration.DbName != null)
                    {
                        IEnumerable<ZdbDeviceConfiguration> dbConfigurations = DbContext.DeviceConfigurations.Where(
                            x => x.DeviceId == DbModel.DeviceId && x.Name == configuration.DbName);

                        if (dbConfigurations.Count() == 0)
                        {
                            ZdbDeviceConfiguration newDbConfiguration = new ZdbDeviceConfiguration
                            {
                                DeviceId = DbModel.DeviceId,
                                Name = configuration.DbName,
                                Value = configuration.Value
                            };

                            await DbContext.DeviceConfigurations.AddAsync(newDbConfiguration);
                        }
                        else
                        {
                            ZdbDeviceConfiguration dbConfiguration = dbConfigurations.First();
                            dbConfiguration.Value = configuration.Value;
                            DbContext.DeviceConfigurations.Update(dbConfiguration);
                        }
                    }
                }
            }
            finally
            {
                // IsModified and the undo baseline are left unchanged here, so a later undo
                // returns to the loaded values, not the saved ones.
                await DbContext.SaveChangesAsync();

                DbContext.Preload();
            }
        }

        public IList<DeviceConfiguration> GetConfigurations()
        {
            // Exposes the entries through the shared base type while keeping them in a new list.
            return Configurations.Select(x => (DeviceConfiguration)x).ToList();
        }

        public void UndoAllModifications()
        {
            // Needs a completed LoadConfiguration: without one the dictionary is null, and after a
            // partial load entries not yet read have no key.
            foreach (DeviceBsConfiguration configuration in Configurations)
            {
                // Assigning Value goes back through the bound setters, so the properties revert.
                configuration.Value = ConfigurationInitialValues[configuration];
            }
            // The reverts above raise property changes that set IsModified through OnModified, so
            // clearing it has to come after the loop.
            IsModified = false;
        }

        void OnModified(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Any property change sets the flag, including computed ones; only undo clears it.
            IsModified = true;
        }
    }
}
