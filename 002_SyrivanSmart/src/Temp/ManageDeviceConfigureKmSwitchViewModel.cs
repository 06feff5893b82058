// TEMPORARY scaffold: delete this file when the real ManageDeviceConfigureKmSwitchViewModel is written.
namespace Syrivan.Smart.ViewModels
{
    public class ManageDeviceConfigureKmSwitchViewModel : Syrivan.Smart.Common.ViewModelBase, IManageDeviceConfigureTypeViewModel
    {
        public ManageDeviceConfigureKmSwitchViewModel() { }
        public ManageDeviceConfigureKmSwitchViewModel(params object[] arguments) { }
        public bool IsLoaded => false;
        public bool IsModified => false;
        public System.Threading.Tasks.Task LoadConfiguration(Syrivan.BradeFen.MeshSession meshSession) => null;
        public System.Threading.Tasks.Task<bool> ValidateConfiguration() => null;
        public System.Threading.Tasks.Task SaveConfiguration(Syrivan.BradeFen.MeshSession meshSession) => null;
        public System.Collections.Generic.IList<Syrivan.Smart.Models.DeviceConfiguration> GetConfigurations() => null;
        public void UndoAllModifications() { }
    }
}
