// TEMPORARY scaffold: delete this file when the real ManageGroupDeviceListViewModel is written.
namespace Syrivan.Smart.ViewModels
{
    public class ManageGroupDeviceListViewModel : Syrivan.Smart.Common.ViewModelBase
    {
        public event System.EventHandler ItemsSourceChanging, ItemsSourceChanged;
        public ManageGroupDeviceListViewModel() { }
        public ManageGroupDeviceListViewModel(params object[] arguments) { }
        public dynamic AddDevicesFromAnotherGroupCommand { get; set; }
        public dynamic DbModel { get; set; }
        public dynamic DeviceForceRemoveCommand { get; set; }
        public dynamic DeviceIdentifyCommand { get; set; }
        public dynamic DeviceInformationCommand { get; set; }
        public dynamic DeviceRemoveCommand { get; set; }
        public System.Collections.Generic.List<ManageGroupDeviceListItemViewModel> Devices { get; set; }
        public dynamic RebootCommand { get; set; }
        public dynamic OnAppearing() => null;
        public dynamic OnDisappearing() => null;
    }
}
