/*
 * Lists the active zone's devices that are not yet members of DbModel and adds a chosen set of
 * them to it. OnAppearing builds the list from the zone's devices minus the group's current
 * members. The identify command reuses the device list view model's command. The add command
 * checks the selection, asks for confirmation and hands the devices to
 * ManageGroupDeviceListViewModel.UpdateMembershipAsync, closing the page only when that returns
 * true. DbModel must be set before OnAppearing or either command runs.
 */
using System.Collections.Generic;
using System.Linq;
using Syrivan.BradeFen.Command;
using Syrivan.Smart.Common;
using Syrivan.Smart.Localization;
using Syrivan.Smart.Services;
using Syrivan.Zdb.Models;
using Xamarin.Forms;

namespace Syrivan.Smart.ViewModels
{
    /// <summary>
    /// View model for picking zone devices to add to a group; selecting a device identifies it.
    /// </summary>
    public class ManageGroupDeviceAddViewModel : ViewModelBase
    {
        ZdbZone ActiveZone => App.GetActiveZone();

        /// <summary>
        /// Held only to reach its identify command, so identifying a device here goes through the
        /// same command as on the device list page.
        /// </summary>
        readonly ManageDeviceListViewModel deviceList = new ManageDeviceListViewModel();
        /// <summary>
        /// Kept in a field because each read of GroupDeviceAddCommand builds a new Command; the
        /// guard is therefore shared by all of them, and a tap while an earlier add is still inside
        /// the guard returns at once.
        /// </summary>
        SingleTapEnforcer groupDeviceAddSingleTap = new SingleTapEnforcer();

        public ZdbGroup DbModel { get; set; }

        VerboseObservableCollection<ManageGroupDeviceAddItemViewModel> devices;
        public VerboseObservableCollection<ManageGroupDeviceAddItemViewModel> Devices
        {
            get => devices;
            set
            {
                SetProperty(ref devices, value);
                OnPropertyChanged(nameof(IsEmpty));
            }
        }
        /// <summary>
        /// Before the first OnAppearing, devices is null, null?.Count is null, and null == 0 is
        /// false, so IsEmpty stays false until a list exists.
        /// </summary>
        public bool IsEmpty => devices?.Count == 0;

        public void OnAppearing()
        {
            // Only the zone's devices that are not members yet are offered.
            Devices = new VerboseObservableCollection<ManageGroupDeviceAddItemViewModel>(
                ActiveZone.Devices
                    .Where(x => !DbModel.GroupDevices.Any(y => y.DeviceId == x.DeviceId))
                    .Select(x => new ManageGroupDeviceAddItemViewModel(x)));
        }

        public Command<ManageGroupDeviceAddItemViewModel> DeviceIdentifyCommand => new Command<ManageGroupDeviceAddItemViewModel>((deviceItem) =>
        {
            // The add item is wrapped in a device list item because that is the type the shared
            // identify command takes.
            deviceList.DeviceIdentifyCommand.Execute(new ManageDeviceListItemViewModel(deviceItem.DbModel));
        });

        public Command<IEnumerable<ManageGroupDeviceAddItemViewModel>> GroupDeviceAddCommand => new Command<IEnumerable<ManageGroupDeviceAddItemViewModel>>(async (deviceItems) =>
        {
            if (!groupDeviceAddSingleTap.TryEnter())
                return;

            // The finally releases the guard on every exit, including the early returns after an
            // alert or a declined confirmation.
            try
            {
                var selectedDevices = deviceItems.Select(x => x.DbModel).ToList();
                if (selectedDevices.Count == 0)
                {
                    await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleMissingSelection"), Translator.GetString("AlertMessageSelectDevicesToAdd"));
                    return;
                }

                if (ManageGroupDeviceListViewModel.IsInAnotherConfigurationGroup(DbModel, selectedDevices))
                {
                    await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleInvalidSelection"),
                        Translator.GetString("AlertMessageUnableToAddDevicesFromTheSelectedGroupBecauseOfDeviceBelongingToAnotherConfigurationGroup"));
                    return;
                }

                if (!await AlertService.DisplayYesNoAsync(Translator.GetString("AlertTitleConfirmation"), Translator.GetString("AlertMessageConfirmAddingDevicesToGroup")))
                    return;

                // On false, UpdateMembershipAsync has already shown its own error, so the page
                // stays open with the same selection.
                if (await ManageGroupDeviceListViewModel.UpdateMembershipAsync(DbModel, selectedDevices, BsGroupConfigOperation.Add))
                    Close();
            }
            finally
            {
                groupDeviceAddSingleTap.Leave();
            }
        });
    }
}
