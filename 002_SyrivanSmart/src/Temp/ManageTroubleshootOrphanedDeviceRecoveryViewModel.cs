// TEMPORARY scaffold: delete this file when the real ManageTroubleshootOrphanedDeviceRecoveryViewModel is written.
namespace Syrivan.Smart.ViewModels
{
    public class ManageTroubleshootOrphanedDeviceRecoveryViewModel : Syrivan.Smart.Common.ViewModelBase
    {
        public ManageTroubleshootOrphanedDeviceRecoveryViewModel() { }
        public ManageTroubleshootOrphanedDeviceRecoveryViewModel(params object[] arguments) { }
        public dynamic RecoverOrphanedDevicesCommand { get; set; }
        public dynamic OnAppearing() => null;
        public dynamic OnDisappearing() => null;
    }
}
