using Syrivan.BradeFen;
using Syrivan.Smart.Common;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.Models;
using Syrivan.Zdb.Models;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace Syrivan.Smart.ViewModels
{
    /// <summary>
    /// Load, save and undo of a configure panel whose settings are read and written one by one
    /// through DeviceConfigurationHelper; the panel wires each template entry to a property.
    /// </summary>
    public abstract class ManageDeviceConfigurePanelViewModel<TConfiguration> : ViewModelBase, IManageDeviceConfigureTypeViewModel
        where TConfiguration : DeviceConfiguration
    {
        protected List<TConfiguration> Configurations { get; }
        private Dictionary<DeviceConfiguration, uint> configurationInitialValues;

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
            PropertyChanged += OnModified;
        }

        public async Task<bool> ValidateConfiguration()
        {
            await Task.Yield();
            return true;
        }

        public Task SaveConfiguration(MeshSession meshSession) => DeviceConfigurationHelper.SaveConfigurations(meshSession, DbModel, Configurations);

        public IList<DeviceConfiguration> GetConfigurations() => Configurations.Select<TConfiguration, DeviceConfiguration>(x => x).ToList();

        public void UndoAllModifications()
        {
            foreach (var configuration in Configurations)
            {
                configuration.Value = configurationInitialValues[configuration];
            }
            IsModified = false;
        }

        private void OnModified(object sender, PropertyChangedEventArgs e) => IsModified = true;
    }
}
