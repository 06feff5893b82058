// TEMPORARY scaffold: delete this file when the real ManageDeviceConfigureKmLuminanceSensorCalibrationPopupViewModel is written.
namespace Syrivan.Smart.ViewModels
{
    public class ManageDeviceConfigureKmLuminanceSensorCalibrationPopupViewModel : Syrivan.Smart.Common.ViewModelBase
    {
        public ManageDeviceConfigureKmLuminanceSensorCalibrationPopupViewModel() { }
        public ManageDeviceConfigureKmLuminanceSensorCalibrationPopupViewModel(params object[] arguments) { }
        public dynamic CalibrateTask { get; set; }
        public dynamic CancelCommand { get; set; }
        public dynamic OnAppearing() => null;
        public dynamic OnDisappearing() => null;
    }
}
