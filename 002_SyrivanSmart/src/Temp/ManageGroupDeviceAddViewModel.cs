// TEMPORARY scaffold: delete this file when the real ManageGroupDeviceAddViewModel is written.
namespace Syrivan.Smart.ViewModels
{
    public class ManageGroupDeviceAddViewModel : Syrivan.Smart.Common.ViewModelBase
    {
        public ManageGroupDeviceAddViewModel() { }
        public ManageGroupDeviceAddViewModel(params object[] arguments) { }
        public dynamic DbModel { get; set; }
        public dynamic DeviceIdentifyCommand { get; set; }
        public dynamic GroupDeviceAddCommand { get; set; }
        public dynamic OnAppearing() => null;
        public dynamic OnDisappearing() => null;
    }
}
