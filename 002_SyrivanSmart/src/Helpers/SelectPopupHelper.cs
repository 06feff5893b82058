/*
 * Opens selection popups on the Rg.Plugins.Popup navigation stack and returns a task that
 * completes with the user's choice. Each method wraps the given view model in its matching page
 * and pushes that page without awaiting the push. It then returns the view model's own Task, so
 * the caller awaits the selection rather than the navigation. The view model and its page are
 * responsible for completing that task.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Syrivan.Smart.ViewModels;
using Syrivan.Smart.Views;
using Syrivan.Zdb.Models;
using Rg.Plugins.Popup.Services;

namespace Syrivan.Smart.Helpers
{
    public static class SelectPopupHelper
    {
        /// <summary>
        /// The same view model instance both backs the page and supplies the result, so the caller
        /// gets the choice only through the task returned here.
        /// </summary>
        public static Task<ZdbDevice> ShowDeviceSelectAsync(DeviceSelectPopupViewModel viewModel, bool animate = true)
        {
            PopupNavigation.Instance.PushAsync(new DeviceSelectPopupPage(viewModel), animate);
            return viewModel.Task;
        }

        /// <summary>
        /// Completes with the whole set of chosen devices as one result, not one task per device.
        /// </summary>
        public static Task<IEnumerable<ZdbDevice>> ShowDeviceMultiSelectAsync(DeviceMultiSelectPopupViewModel viewModel, bool animate = true)
        {
            PopupNavigation.Instance.PushAsync(new DeviceMultiSelectPopupPage(viewModel), animate);
            return viewModel.Task;
        }

        public static Task<ZdbGroup> ShowGroupSelectAsync(GroupSelectPopupViewModel viewModel, bool animate = true)
        {
            PopupNavigation.Instance.PushAsync(new GroupSelectPopupPage(viewModel), animate);
            return viewModel.Task;
        }

        public static Task<ZdbScene> ShowSceneSelectAsync(SceneSelectPopupViewModel viewModel, bool animate = true)
        {
            PopupNavigation.Instance.PushAsync(new SceneSelectPopupPage(viewModel), animate);
            return viewModel.Task;
        }

        public static Task<ZdbSchedule> ShowScheduleSelectAsync(ScheduleSelectPopupViewModel viewModel, bool animate = true)
        {
            PopupNavigation.Instance.PushAsync(new ScheduleSelectPopupPage(viewModel), animate);
            return viewModel.Task;
        }

        /// <summary>
        /// Unlike the other methods, this completes with the chosen item view model itself rather
        /// than a Zdb model.
        /// </summary>
        public static Task<DeviceFirmwareTypeSelectItemViewModel> ShowDeviceFirmwareTypeSelectAsync(DeviceFirmwareTypeSelectViewModel viewModel, bool animate = true)
        {
            PopupNavigation.Instance.PushAsync(new DeviceFirmwareTypeSelectPage(viewModel), animate);
            return viewModel.Task;
        }
    }
}
