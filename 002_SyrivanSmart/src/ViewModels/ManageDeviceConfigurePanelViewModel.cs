/*
 * Base for configure panels that load, save and undo their settings as a list of template entries
 * through DeviceConfigurationHelper. LoadConfiguration keeps the loaded values and only then
 * starts tracking property changes as modifications; UndoAllModifications writes those values
 * back. DetectModelCommand gives sensor panels a shared detect flow in which the panel supplies
 * the query and the model selection.
 */
using Syrivan.BradeFen;
using Syrivan.Smart.Common;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.Localization;
using Syrivan.Smart.Models;
using Syrivan.Smart.Services;
using Syrivan.Zdb.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Syrivan.Smart.ViewModels
{
    /// <summary>
    /// Load, save and undo of a configure panel whose settings are read and written one by one
    /// through DeviceConfigurationHelper; the panel wires each template entry to a property.
    /// </summary>
    public abstract class ManageDeviceConfigurePanelViewModel<TConfiguration> : ViewModelBase, IManageDeviceConfigureTypeViewModel
        where TConfiguration : DeviceConfiguration
    {
        /// <summary>
        /// Retry count passed to the derived panels' own requests.
        /// </summary>
        protected const int RetryCount = 10;
        private const int ConnectionTimeout = 3000;

        protected List<TConfiguration> Configurations { get; }
        /// <summary>
        /// Values from the last load, keyed by the configuration instance; UndoAllModifications
        /// needs LoadConfiguration to have filled it.
        /// </summary>
        private Dictionary<DeviceConfiguration, uint> configurationInitialValues;
        private SingleTapEnforcer detectSingleTap = new SingleTapEnforcer();

        public bool IsLoaded { get; private set; }
        public bool IsModified { get; private set; }
        public ZdbDevice DbModel { get; }

        protected ManageDeviceConfigurePanelViewModel(ZdbDevice dbModel, List<TConfiguration> configurations)
        {
            DbModel = dbModel;
            Configurations = configurations;
        }

        public async Task LoadConfiguration(MeshSession meshSession)
        {
            configurationInitialValues = await DeviceConfigurationHelper.LoadConfigurations(meshSession, DbModel, Configurations);
            IsLoaded = true;
            // Subscribing after the load means changes raised while loading do not count as
            // modifications.
            PropertyChanged += OnModified;
        }

        public async Task<bool> ValidateConfiguration()
        {
            // Always valid; Task.Yield only makes the method complete asynchronously.
            await Task.Yield();
            return true;
        }

        public Task SaveConfiguration(MeshSession meshSession) => DeviceConfigurationHelper.SaveConfigurations(meshSession, DbModel, Configurations);

        /// <summary>
        /// Returns a new list typed as the base configuration class.
        /// </summary>
        public IList<DeviceConfiguration> GetConfigurations() => Configurations.Select<TConfiguration, DeviceConfiguration>(x => x).ToList();

        public void UndoAllModifications()
        {
            foreach (var configuration in Configurations)
            {
                configuration.Value = configurationInitialValues[configuration];
            }
            // Writing Value raises property changes that set IsModified through OnModified, so the
            // flag is cleared only after the loop.
            IsModified = false;
        }

        private void OnModified(object sender, PropertyChangedEventArgs e) => IsModified = true;

        /// <summary>
        /// The sensor panels' Detect: connects, asks the sensor for the model it detects and, unless
        /// it is 0 (none found), selects it and names the selected model.
        /// </summary>
        protected Command DetectModelCommand(Func<MeshSession, Task<byte>> queryModel, Func<byte, string> selectModel) => new Command(async () =>
        {
            if (!detectSingleTap.TryEnter())
            {
                return;
            }

            var busyPopup = new BusyPopupViewModel(Translator.GetString("StatusMessageConnecting"));
            await BusyPopupHelper.ShowAsync(busyPopup);
            try
            {
                var meshSession = await App.GetMeshService().EnsureConnected(ConnectionTimeout);
                // A missing session ends the command after the alert; finally still hides the busy
                // popup and frees the guard.
                if (meshSession == null)
                {
                    await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageConnectionFailed"));
                    return;
                }

                busyPopup.Message = Translator.GetString("StatusMessageQueryingSensorModel");
                var model = await queryModel(meshSession);
                // 0 means no model found, so selectModel is not called and the current model stays
                // selected.
                if (model == 0)
                {
                    await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleInformation"), Translator.GetString("AlertMessageSensorModelNotDetected"));
                    return;
                }
                // selectModel both selects the model and returns its name for the message.
                await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleInformation"), Translator.GetFormattedString("AlertMessageSensorModelDetected", selectModel(model)));
            }
            catch
            {
                // Any failure of the query, including a timeout, ends in the same not-responding
                // alert.
                await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageDeviceNotResponding"));
            }
            finally
            {
                await BusyPopupHelper.HideAsync();
                detectSingleTap.Leave();
            }
        });
    }
}
