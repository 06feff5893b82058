/*
 * Opens a calibration popup for a luminance or motion sensor and hands the caller a task that the
 * popup's view model completes with the result. Each method builds the view model, wraps it in its
 * page, pushes the page and returns the view model's CalibrateTask.
 */
using System.Threading.Tasks;
using Syrivan.Smart.ViewModels;
using Syrivan.Smart.Views;
using Syrivan.Zdb.Models;
using Rg.Plugins.Popup.Services;

namespace Syrivan.Smart.Helpers
{
	public class CalibrationPopupHelper
	{
		public static Task<uint> ShowKmLuminanceSensorCalibrationAsync(byte model, ZdbDevice sensorDevice, ushort targetAddress, bool animate = true)
		{
			var viewModel = new ManageDeviceConfigureKmLuminanceSensorCalibrationPopupViewModel(model, sensorDevice, targetAddress);
			var page = new ManageDeviceConfigureKmLuminanceSensorCalibrationPopupPage(viewModel);
			// The push is not awaited, so the method returns before the page appears; awaiting the
			// result waits on the view model, not on navigation.
			PopupNavigation.Instance.PushAsync(page, animate);
			return viewModel.CalibrateTask;
		}

		public static Task<ushort> ShowKmMotionSensorCalibrationAsync(byte model, ZdbDevice sensorDevice, ushort targetAddress, ushort sensitivity, bool animate = true)
		{
			var viewModel = new ManageDeviceConfigureKmMotionSensorCalibrationPopupViewModel(model, sensorDevice, targetAddress, sensitivity);
			var page = new ManageDeviceConfigureKmMotionSensorCalibrationPopupPage(viewModel);
			PopupNavigation.Instance.PushAsync(page, animate);
			return viewModel.CalibrateTask;
		}
	}
}
