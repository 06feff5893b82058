// TEMPORARY scaffold: delete this file when the real ManageDeviceAddMeshViewModel is written.
namespace Syrivan.Smart.ViewModels
{
    public class ManageDeviceAddMeshViewModel : Syrivan.Smart.Common.ViewModelBase
    {
        public ManageDeviceAddMeshViewModel() { }
        public ManageDeviceAddMeshViewModel(params object[] arguments) { }
        public dynamic AddDevicesCommand { get; set; }
        public dynamic IdentifyCommand { get; set; }
        public dynamic OffCommand { get; set; }
        public dynamic OnCommand { get; set; }
        public dynamic RebootCommand { get; set; }
        public dynamic RefreshCommand { get; set; }
        public dynamic OnAppearing() => null;
        public dynamic OnDisappearing() => null;
    }
}
