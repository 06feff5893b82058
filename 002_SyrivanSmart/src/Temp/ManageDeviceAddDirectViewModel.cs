// TEMPORARY scaffold: delete this file when the real ManageDeviceAddDirectViewModel is written.
namespace Syrivan.Smart.ViewModels
{
    public class ManageDeviceAddDirectViewModel : Syrivan.Smart.Common.ViewModelBase
    {
        public ManageDeviceAddDirectViewModel() { }
        public ManageDeviceAddDirectViewModel(params object[] arguments) { }
        public dynamic AddDevicesCommand { get; set; }
        public dynamic DeviceIdentifyCommand { get; set; }
        public dynamic OnAppearing() => null;
        public dynamic OnDisappearing() => null;
    }
}
