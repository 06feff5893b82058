/*
 * Configures a DALI light interface node over a mesh session and keeps some of its settings
 * mirrored in the local database. The constructor takes a list of DL configuration entries from a
 * template and binds three of them to properties through getter/setter pairs. LoadConfiguration
 * reads every entry from the device, records the values it got, writes entries that have a DbName
 * into the database and only then starts tracking changes. SaveConfiguration writes the entries
 * back the same way, and UndoAllModifications restores the recorded values, so it needs a finished
 * load first. CommissionCommand is a separate flow that starts DALI commissioning on the node,
 * polls until it ends and reports the outcome.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Syrivan.BradeFen;
using Syrivan.BradeFen.Process;
using Syrivan.BradeFen.Command;
using Syrivan.Smart.Common;
using Syrivan.Smart.Helpers;
using Syrivan.Zdb;
using Syrivan.Zdb.Models;
using Xamarin.Forms;
using Syrivan.Smart.Models;
using Syrivan.Smart.Services;
using Syrivan.Smart.Localization;

namespace Syrivan.Smart.ViewModels
{
    public class ManageDeviceConfigureKmDaliLightInterfaceViewModel : ViewModelBase, IManageDeviceConfigureTypeViewModel
    {
        /// <summary>
        /// Passed to MeshService.EnsureConnected when CommissionCommand connects.
        /// </summary>
        private const int ConnectionTimeout = 3000;
        /// <summary>
        /// Used for configuration query and set requests; the commissioning helpers use 3 retries
        /// instead.
        /// </summary>
        private const int RetryCount = 10;

        private byte outputLevelMap;

        private string outputLevelMapString;

        public bool IsLoaded { get; private set; }

        public bool IsModified { get; private set; }

        private MeshService MeshService => App.GetMeshService();

        private ZdbContext DbContext => App.GetDbContext();

        public ZdbDevice DbModel { get; }

        public IList<string> OutputLevelMapTypes => DeviceConfigurationHelper.DaliLightInterfaceOutputLevelMapTypes;

        /// <summary>
        /// The getter derives the byte from OutputLevelMapString, so a type picked through the
        /// string property is what is read back and saved. The setter converts the byte into its
        /// matching type string.
        /// </summary>
        public byte OutputLevelMap
        {
            get => DeviceConfigurationHelper.ConvertDaliLightInterfaceOutputLevelMapTypeToDaliLightInterfaceOutputLevelMap(outputLevelMapString);
            set
            {
                SetProperty(ref outputLevelMap, value);

                OutputLevelMapString = DeviceConfigurationHelper.ConvertDaliLightInterfaceOutputLevelMapToDaliLightInterfaceOutputLevelMapType(value);
            }
        }

        /// <summary>
        /// Like the other bound properties, a change raises PropertyChanged, which marks IsModified
        /// once loading has finished.
        /// </summary>
        public string OutputLevelMapString
        {
            get => outputLevelMapString;
            set
            {
                SetProperty(ref outputLevelMapString, value);
            }
        }

        public ushort FadeTime
        {
            get => fadeTime;
            set => SetProperty(ref fadeTime, value);
        }

        public byte DaliSlaveAddress
        {
            get => daliSlaveAddress;
            set => SetProperty(ref daliSlaveAddress, value);
        }

        /// <summary>
        /// Not part of Configurations; LoadConfiguration derives it from DaliSlaveAddress after
        /// each load.
        /// </summary>
        public uint BroadcastMode
        {
            get => broadcastMode;
            set => SetProperty(ref broadcastMode, value);
        }

        private ushort fadeTime;

        private byte daliSlaveAddress;

        private uint broadcastMode;

        /// <summary>
        /// Entries from the template; their order is the order in which LoadConfiguration and
        /// SaveConfiguration talk to the device.
        /// </summary>
        private List<DeviceDlConfiguration> Configurations;

        /// <summary>
        /// Keyed by entry object and rebuilt on each load; UndoAllModifications indexes it, so it
        /// needs LoadConfiguration to have filled it.
        /// </summary>
        private Dictionary<DeviceDlConfiguration, uint> ConfigurationInitialValues;

        /// <summary>
        /// Shared by every Command instance that CommissionCommand returns, so only one
        /// commissioning run can be active at a time.
        /// </summary>
        private readonly SingleTapEnforcer commissionSingleTap = new SingleTapEnforcer();

        public ManageDeviceConfigureKmDaliLightInterfaceViewModel(ZdbDevice dbModel)
        {
            this.DbModel = dbModel;

            Configurations = DeviceConfigurationHelper.GetDlConfigurationTemplate();
            
            // Find returns null when the template has no entry of that type, and the SetValue call
            // that follows would then throw.
            DeviceDlConfiguration findConfiguration(DlConfigType type)
            {
                return Configurations.Find(x => x.NativeType == type);
            }

            // The narrowing casts keep only the low bits of the stored uint, so in the default
            // unchecked context 0x1FF becomes the byte 0xFF.
            findConfiguration(DlConfigType.OutputLevelMap).SetValue(result => OutputLevelMap = (byte)result, () => OutputLevelMap);
            findConfiguration(DlConfigType.FadeTime).SetValue(result => FadeTime = (ushort)result, () => FadeTime);
            findConfiguration(DlConfigType.DaliSlaveAddress).SetValue(result => DaliSlaveAddress = (byte)result, () => DaliSlaveAddress);
        }

        public async Task LoadConfiguration(MeshSession meshSession)
        {
            // A new dictionary on each call, so a reload replaces the values UndoAllModifications
            // will return to.
            ConfigurationInitialValues = new Dictionary<DeviceDlConfiguration, uint>();

            try
            {
                foreach (var configuration in Configurations)
                {
                    // The filter ignores responses for other config types, so each request is
                    // matched only to its own answer.
                    var queryProcess = new RequestResponseProcess<DlConfigQueryResponseCommand>(
                        meshSession,
                        new DlConfigQueryRequestCommand(DbModel.MeshAddress, configuration.NativeType),
                        (session, handler) => { session.DlConfigQueryResponseReceived += handler; },
                        (session, handler) => { session.DlConfigQueryResponseReceived -= handler; },
                        response => response.ConfigType == configuration.NativeType,
                        retryCount: RetryCount,
                        responseTimeout: 500);

                    await queryProcess.NextAsync();

                    // Setting Value here feeds the bound property, and since OnModified is not yet
                    // subscribed, these loads do not mark the view model as modified.
                    configuration.Value = queryProcess.ResponseCommand.ConfigValue;

                    ConfigurationInitialValues.Add(configuration, queryProcess.ResponseCommand.ConfigValue);

                    // Entries without a DbName are read from the device only and never stored.
                    if (configuration.DbName != null)
                    {
                        // Upsert by device and name: a new record is added when none matches,
                        // otherwise the first match is updated with the device value.
                        var query = DbContext.DeviceConfigurations.Where(x => x.DeviceId == DbModel.DeviceId && x.Name == configuration.DbName);

                        if (query.Count() == 0)
                        {
                            var record = new ZdbDeviceConfiguration()
                            {
                                DeviceId = DbModel.DeviceId,
                                Name = configuration.DbName,
                                Value = configuration.Value
                            };

                            await DbContext.DeviceConfigurations.AddAsync(record);
                        }
                        else
                        {
                            var record = query.First();

                            record.Value = configuration.Value;

                            DbContext.DeviceConfigurations.Update(record);
                        }
                    }
                }
            }
            finally
            {
                // Runs even when a query throws, so the database is still saved with the entries
                // read so far. The exception then propagates, leaving IsLoaded false and change
                // tracking off. An address of 255 gives BroadcastMode 1, and an address such as 12
                // gives 0.
                if (DaliSlaveAddress == 255)
                {
                    BroadcastMode = 1;
                }
                else
                {
                    BroadcastMode = 0;
                }

                await DbContext.SaveChangesAsync();

                DbContext.Preload();
            }

            IsLoaded = true;

            // Subscribed only after all initial assignments, so only later edits set IsModified.
            PropertyChanged += OnModified;
        }

        /// <summary>
        /// Yields once and always reports success; no value is checked.
        /// </summary>
        public async Task<bool> ValidateConfiguration()
        {
            await Task.Yield();

            return true;
        }

        public async Task SaveConfiguration(MeshSession meshSession)
        {
            try
            {
                foreach (var configuration in Configurations)
                {
                    // The same request-response pattern as loading, sending the entry's current
                    // Value for its type.
                    var setProcess = new RequestResponseProcess<DlConfigSetResponseCommand>(
                        meshSession,
                        new DlConfigSetRequestCommand(DbModel.MeshAddress, configuration.NativeType, configuration.Value, true),
                        (session, handler) => { session.DlConfigSetResponseReceived += handler; },
                        (session, handler) => { session.DlConfigSetResponseReceived -= handler; },
                        response => response.ConfigType == configuration.NativeType,
                        retryCount: RetryCount,
                        responseTimeout: 500);

                    await setProcess.NextAsync();

                    // A rejected set stops the loop, so later entries are not sent. The finally
                    // block still saves database changes already made for earlier entries.
                    if (!setProcess.ResponseCommand.IsSuccess)
                    {
                        throw new Exception("Set request failed");
                    }

                    // Same upsert as in LoadConfiguration, storing the value just written to the
                    // device.
                    if (configuration.DbName != null)
                    {
                        var query = DbContext.DeviceConfigurations.Where(x => x.DeviceId == DbModel.DeviceId && x.Name == configuration.DbName);

                        if (query.Count() == 0)
                        {
                            var record = new ZdbDeviceConfiguration()
                            {
                                DeviceId = DbModel.DeviceId,
                                Name = configuration.DbName,
                                Value = configuration.Value
                            };

                            await DbContext.DeviceConfigurations.AddAsync(record);
                        }
                        else
                        {
                            var record = query.First();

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
        /// Returns a new list holding the same entry objects, so callers see the live values but
        /// cannot change the order of Configurations.
        /// </summary>
        public IList<DeviceConfiguration> GetConfigurations()
        {
            return Configurations.Select(x => x as DeviceConfiguration).ToList();
        }
        public void UndoAllModifications()
        {
            foreach (var configuration in Configurations)
            {
                // Restores the values captured at load time, which also resets the bound
                // properties through SetValue.
                configuration.Value = ConfigurationInitialValues[configuration];
            }
            // Cleared after the loop because each restore raises PropertyChanged, which sets
            // IsModified through OnModified.
            IsModified = false;
        }

        /// <summary>
        /// Any property change counts, including BroadcastMode and a DaliSlaveAddress written back
        /// by commissioning.
        /// </summary>
        private void OnModified(object sender, PropertyChangedEventArgs e)
        {
            IsModified = true;
        }

        /// <summary>
        /// Each read of the property builds a new Command, but all of them share
        /// commissionSingleTap.
        /// </summary>
        public Command CommissionCommand => new Command(async () =>
        {
            // A second tap while a run is in progress returns here without showing anything.
            if (!commissionSingleTap.TryEnter())
            {
                return;
            }

            var busyPopup = new BusyPopupViewModel(Translator.GetString("StatusMessageConnecting"));

            await BusyPopupHelper.ShowAsync(busyPopup);

            try
            {
                busyPopup.Message = Translator.GetString("StatusMessageConnecting");

                // On a null session the run alerts and returns; the outer finally still hides the
                // popup and releases the tap guard.
                var meshSession = await MeshService.EnsureConnected(ConnectionTimeout);

                if (meshSession == null)
                {
                    await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageConnectionFailed"));

                    return;
                }

                // These helpers capture meshSession and use only 3 retries, so a silent device
                // fails faster than during configuration loads.
                Func<Task<DlCommissioningState>> getCurrentStatus = async () =>
                {
                    var process = new RequestResponseProcess<DlPropertyQueryResponseCommand>(
                        meshSession,
                        new DlPropertyQueryRequestCommand(DbModel.MeshAddress, DlPropertyType.CommissioningState),
                        (session, handler) => { session.DlPropertyQueryResponseReceived += handler; },
                        (session, handler) => { session.DlPropertyQueryResponseReceived -= handler; },
                        response => response.PropertyType == DlPropertyType.CommissioningState,
                        retryCount: 3,
                        responseTimeout: 500);

                    await process.NextAsync();

                    // The raw property value is cast directly to the commissioning state enum.
                    return (DlCommissioningState)process.ResponseCommand.PropertyValue;
                };

                Func<Task<byte>> getDaliSlaveAddress = async () =>
                {
                    var process = new RequestResponseProcess<DlPropertyQueryResponseCommand>(
                        meshSession,
                        new DlPropertyQueryRequestCommand(DbModel.MeshAddress, DlPropertyType.CommissioningAddress),
                        (session, handler) => { session.DlPropertyQueryResponseReceived += handler; },
                        (session, handler) => { session.DlPropertyQueryResponseReceived -= handler; },
                        response => response.PropertyType == DlPropertyType.CommissioningAddress,
                        retryCount: 3,
                        responseTimeout: 500);

                    await process.NextAsync();

                    return (byte)process.ResponseCommand.PropertyValue;
                };

                Func<byte, Task> setDaliSlaveAddress = async (byte address) =>
                {
                    var process = new RequestResponseProcess<DlPropertySetResponseCommand>(
                        meshSession,
                        new DlPropertySetRequestCommand(DbModel.MeshAddress, DlPropertyType.CommissioningAddress, address),
                        (session, handler) => { session.DlPropertySetResponseReceived += handler; },
                        (session, handler) => { session.DlPropertySetResponseReceived -= handler; },
                        response => response.PropertyType == DlPropertyType.CommissioningAddress,
                        retryCount: 3,
                        responseTimeout: 500);

                    await process.NextAsync();
                };

                Func<DlCommissioningOperation, Task> setCommissioningOperation = async (DlCommissioningOperation operation) =>
                {
                    var process = new RequestResponseProcess<DlPropertySetResponseCommand>(
                        meshSession,
                        new DlPropertySetRequestCommand(DbModel.MeshAddress, DlPropertyType.CommissioningOperation, (uint)operation),
                        (session, handler) => { session.DlPropertySetResponseReceived += handler; },
                        (session, handler) => { session.DlPropertySetResponseReceived -= handler; },
                        response => response.PropertyType == DlPropertyType.CommissioningOperation,
                        retryCount: 3,
                        responseTimeout: 500);

                    await process.NextAsync();
                };

                busyPopup.Message = Translator.GetString("StatusMessageQueryingDeviceProperty");

                DlCommissioningState currentStatus;

                try
                {
                    currentStatus = await getCurrentStatus();
                }
                catch
                {
                    await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageDeviceNotResponding"));

                    return;
                }

                // Starting again while the device reports InProgress is refused, so a run already
                // underway is not disturbed.
                if (currentStatus == DlCommissioningState.InProgress)
                {
                    await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleInformation"), Translator.GetString("AlertMessageDeviceIsBusy"));

                    return;
                }

                // Configuration is always requested, and the operation values are combined with |=
                // as flags.
                var operation = DlCommissioningOperation.Configuration;

                // Yes asks the module to assign a new address itself. No first writes the address
                // currently entered on screen and then only applies it with Configuration.
                if (await AlertService.DisplayYesNoAsync(Translator.GetString("AlertTitleConfirmation"), Translator.GetString("AlertMessageConfirmDaliCommissioningAddressAssignment")))
                {
                    // Yes adds address assignment, so the device picks the slave address and the
                    // on-screen value is not sent.
                    operation |= DlCommissioningOperation.AddressAssignment;
                }
                else
                {
                    busyPopup.Message = Translator.GetString("StatusMessageSettingDeviceProperty");

                    try
                    {
                        // Sent before the operation starts so that Configuration applies the
                        // address shown in DaliSlaveAddress.
                        await setDaliSlaveAddress(DaliSlaveAddress);
                    }
                    catch
                    {
                        await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageDeviceNotResponding"));

                        return;
                    }
                }

                busyPopup.Message = Translator.GetString("StatusMessageSettingDeviceProperty");

                try
                {
                    await setCommissioningOperation(operation);
                }
                catch
                {
                    await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageDeviceNotResponding"));

                    return;
                }

                busyPopup.Message = Translator.GetString("StatusMessageCommissioning");

                // Set before the loop because the catch block can leave the loop before a state
                // has been read.
                var commissioningState = default(DlCommissioningState);

                try
                {
                    // Polls every 2 seconds for as long as the state stays InProgress. There is no
                    // overall limit, so the loop ends only when the state changes or a query fails
                    // after its 3 retries.
                    do
                    {
                        // The delay comes before each query, including the first, so the device
                        // gets 2 seconds after the operation is set.
                        await Task.Delay(2000);

                        commissioningState = await getCurrentStatus();
                    }
                    while (commissioningState == DlCommissioningState.InProgress);
                }
                catch
                {
                    await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageDeviceNotResponding"));
                    
                    return;
                }

                // Any state not listed here ends the run without a message.
                switch (commissioningState)
                {
                    case DlCommissioningState.Success:
                        {
                            busyPopup.Message = Translator.GetString("StatusMessageQueryingDaliSlaveAddress");

                            try
                            {
                                // Reads back the address the device ended up with. Writing it here
                                // raises PropertyChanged and marks the view model as modified once
                                // it has been loaded.
                                DaliSlaveAddress = await getDaliSlaveAddress();
                            }
                            catch
                            {
                                await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageDeviceNotResponding"));

                                return;
                            }

                            await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleInformation"), Translator.GetString("AlertMessageDaliSlaveDeviceCommissioningSuccess"));

                            break;
                        }

                    case DlCommissioningState.FailureNotFound:
                        {
                            await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageDaliSlaveDeviceIsNotFound"));

                            break;
                        }

                    case DlCommissioningState.FailureUnsupportedDevice:
                        {
                            await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageDaliSlaveDeviceIsNotSupported"));

                            break;
                        }

                    case DlCommissioningState.FailureUnresponsive:
                        {
                            await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageDaliSlaveDeviceIsUnresponsive"));

                            break;
                        }

                    case DlCommissioningState.FailureConfigurationError:
                        {
                            await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageDaliSlaveDeviceConfigurationError"));

                            break;
                        }
                }
            }
            finally
            {
                // Runs on every exit path, including the early returns after alerts, so the popup
                // always closes and the next tap is accepted.
                await BusyPopupHelper.HideAsync();

                commissionSingleTap.Leave();
            }
        });
    }
}
