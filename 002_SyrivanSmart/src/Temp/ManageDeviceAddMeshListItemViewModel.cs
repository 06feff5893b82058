// TEMPORARY scaffold: delete this file when the real ManageDeviceAddMeshListItemViewModel is written.
namespace Syrivan.Smart.ViewModels
{
    public class ManageDeviceAddMeshListItemViewModel : Syrivan.Smart.Common.ViewModelBase
    {
        public ManageDeviceAddMeshListItemViewModel() { }
        public ManageDeviceAddMeshListItemViewModel(params object[] arguments) { }
        public dynamic DeviceId { get; set; }
    }
}
