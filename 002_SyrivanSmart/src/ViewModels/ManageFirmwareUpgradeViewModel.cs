/*
 * Backs a firmware upgrade screen for one stored device. The constructor sets the target
 * manufacturer, product and profile from the device record and takes the target version from the
 * caller. Each target setter also raises change notices for the display strings built from it.
 * FirmwareTypeSelectCommand lets the user pick another firmware type, looks up its latest version
 * behind a busy popup, and replaces all four targets only if that lookup succeeds. The upgrade
 * itself runs in a separate command object that gets this view model and the upgrade tap guard;
 * while that guard's State is true, type selection is ignored.
 */
using Syrivan.Smart.Common;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.Localization;
using Syrivan.Smart.Services;
using Syrivan.Zdb.Models;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;

namespace Syrivan.Smart.ViewModels
{
    public class ManageFirmwareUpgradeViewModel : ViewModelBase
    {
        private string message = Translator.GetString("ButtonUpgradeDeviceFirmware");
        private ushort targetManufacturerId;
        private ushort targetProductId;
        private ushort targetProfileId;
        private uint targetVersion;
        private double progress = 0;

        /// <summary>
        /// Each command has its own guard, so a double tap on one command does not block the
        /// others.
        /// </summary>
        private SingleTapEnforcer firmwareTypeSelectSingleTap = new SingleTapEnforcer();
        private SingleTapEnforcer cancelSingleTap = new SingleTapEnforcer();
        private SingleTapEnforcer upgradeSingleTap = new SingleTapEnforcer();

        private MeshService MeshService => App.GetMeshService();
        /// <summary>
        /// The setter is public and CancelCommand reads it: when it is non-null, closing first asks
        /// for confirmation and then cancels it.
        /// </summary>
        public CancellationTokenSource AbortCts { get; set; }

        public ZdbDevice DbModel { get; }
        public string DeviceIcon => IconHelper.GetDeviceIconResourcePath(DbModel.Icon);
        public string Name => DbModel.Name;
        public string ProductName => DeviceInformationHelper.GetProductName(DbModel.ProductId);

        public ushort TargetManufacturerId
        {
            get => targetManufacturerId;
            set
            {
                SetProperty(ref targetManufacturerId, value);
                // TargetManufacturerName reads the backing field, so bindings only refresh it if
                // it is raised here.
                OnPropertyChanged(nameof(TargetManufacturerName));
            }
        }
        public string TargetManufacturerName => DeviceInformationHelper.GetManufacturerName(targetManufacturerId);

        public ushort TargetProductId
        {
            get => targetProductId;
            set
            {
                SetProperty(ref targetProductId, value);
                // TargetProfileIcon depends on both the product and the profile id, so both
                // setters raise it.
                OnPropertyChanged(nameof(TargetProfileIcon));
                OnPropertyChanged(nameof(TargetProductName));
            }
        }
        public string TargetProductName => DeviceInformationHelper.GetProductName(targetProductId);


        public ushort TargetProfileId
        {
            get => targetProfileId;
            set
            {
                SetProperty(ref targetProfileId, value);
                OnPropertyChanged(nameof(TargetProfileIcon));
                OnPropertyChanged(nameof(TargetProfileName));
            }
        }
        public string TargetProfileIcon => IconHelper.GetDeviceTypeIcon(targetProductId, targetProfileId);
        public string TargetProfileName => ProfileInformationHelper.GetName(targetProfileId);

        public uint TargetVersion
        {
            get => targetVersion;
            set
            {
                SetProperty(ref targetVersion, value);
                OnPropertyChanged(nameof(TargetVersionString));
            }
        }
        public string TargetVersionString => MeshHelper.GetVersionString(targetVersion);

        public double Progress
        {
            get => progress;
            set => SetProperty(ref progress, value);
        }

        public string Message
        {
            get => message;
            set => SetProperty(ref message, value);
        }

        public ManageFirmwareUpgradeViewModel(ZdbDevice dbModel, UInt32 newVersion)
        {
            DbModel = dbModel;

            // These go through the property setters rather than the fields, so the derived names
            // and icon are announced when the view model is built.
            TargetManufacturerId = DbModel.ManufacturerId;
            TargetProductId = DbModel.ProductId;
            TargetProfileId = DbModel.ProfileId;
            TargetVersion = newVersion;
        }

        /// <summary>
        /// A new Command is made on every get; the tap guards are fields, so they still apply
        /// across those instances.
        /// </summary>
        public Command FirmwareTypeSelectCommand => new Command(async () =>
        {
            if (upgradeSingleTap.State)
            {
                return;
            }

            if (!firmwareTypeSelectSingleTap.TryEnter())
            {
                return;
            }

            try
            {
                var firmwareTypeVm = new DeviceFirmwareTypeSelectViewModel(DbModel);
                var selectedFirmwareType = await SelectPopupHelper.ShowDeviceFirmwareTypeSelectAsync(firmwareTypeVm);

                // The popup opens only after a type has been chosen; the finally below closes it
                // on success and on failure, including the early return.
                await BusyPopupHelper.ShowAsync(new BusyPopupViewModel(Translator.GetString("StatusMessageQuerying")));

                uint newVersion;
                try
                {
                    newVersion = await FirmwareService.QueryVersionCachedAsync(selectedFirmwareType.ManufacturerId, selectedFirmwareType.ProductId, selectedFirmwareType.ProfileId);
                }
                catch
                {
                    // If the lookup fails, the targets keep their old values.
                    await AlertService.DisplayOkAsync(Translator.GetString("AlertTitleError"), Translator.GetString("AlertMessageUnableToRetrieveLatestFirmwareVersionInformation"));
                    return;
                }
                finally
                {
                    await BusyPopupHelper.HideAsync();
                }

                // The four targets are only set after the lookup succeeds, so the shown type and
                // version always match.
                TargetManufacturerId = selectedFirmwareType.ManufacturerId;
                TargetProductId = selectedFirmwareType.ProductId;
                TargetProfileId = selectedFirmwareType.ProfileId;
                TargetVersion = newVersion;
            }
            catch (TaskCanceledException)
            {

            }
            finally
            {
                // The guard is released here even when the picker is cancelled
                // (TaskCanceledException is swallowed above) or another exception escapes, so the
                // command can be used again.
                firmwareTypeSelectSingleTap.Leave();
            }
        });

        public Command CancelCommand => new Command(async() => 
        {
            if (!cancelSingleTap.TryEnter())
            {
                return;
            }

            if (AbortCts != null)
            {
                if (!await AlertService.DisplayYesNoAsync(Translator.GetString("AlertTitleConfirmation"), Translator.GetString("AlertMessageConfirmFirmwareUpgradeAbort")))
                {
                    // If the user declines, the guard is released and the view stays open, so the
                    // user can try again.
                    cancelSingleTap.Leave();
                    return;
                }

                AbortCts.Cancel();
            }

            // When AbortCts is null, the view closes without asking.
            Close();
        });

        public ICommand UpgradeCommand => new UpgradeDeviceFirmwareCommand(this, upgradeSingleTap);
    }
}
