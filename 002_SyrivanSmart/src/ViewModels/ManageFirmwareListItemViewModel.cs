/*
 * Wraps one stored device as a row in a firmware-management list and exposes its name, icon,
 * profile and formatted firmware version for binding. ReloadFirmwareVersionState asks
 * FirmwareService for the cached latest version, stores it in VersionNew and sets IsUpToDate,
 * whose setter also raises a change for StateResource so the status icon follows.
 * ReloadFirmwareVersion only raises a change notification for Version, so bindings reread it from
 * DbModel.
 */
using Syrivan.Smart.Common;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.Services;
using Syrivan.Zdb.Models;
using System;
using System.Threading.Tasks;

namespace Syrivan.Smart.ViewModels
{
    public class ManageFirmwareListItemViewModel : ViewModelBase
    {
        // PROPS //

        // The Layout.
        internal object Layout { get; set; }

        // The Device.
        public ZdbDevice DbModel { get; }

        // Name.
        public string Name => DbModel.Name;

        // Icon Resource.
        public string IconResource => IconHelper.GetDeviceIconResourcePath(DbModel.Icon);

        // Profile.
        public string ProfileName => ProfileInformationHelper.GetName(DbModel.ProfileId);

        // Version.
        public string Version => MeshHelper.GetVersionString(DbModel.FirmwareVersion);

        public bool? isUpToDate = null;
        /// <summary>
        /// Null means the check has not finished yet; the setter also notifies StateResource
        /// because that icon is derived from this value.
        /// </summary>
        public bool? IsUpToDate
        {
            get => isUpToDate;
            set
            {
                SetProperty(ref isUpToDate, value, "IsUpToDate");
                OnPropertyChanged("StateResource");
            }
        }

        public string StateResource
        {
            get
            {
                // Null shows the hourglass, false shows download and true shows checked.
                if (!IsUpToDate.HasValue) return IconHelper.GetIconResourcePath("Hourglass");
                else if (!IsUpToDate.Value) return IconHelper.GetIconResourcePath("Download");
                return IconHelper.GetIconResourcePath("Checked");
            }
        }
        public UInt32 VersionNew { get; set; }

        // CTOR //

        // The Constructor.
        public ManageFirmwareListItemViewModel(ZdbDevice dbModel)
        {
            DbModel = dbModel;
        }

        public void ReloadFirmwareVersion()
        {
            OnPropertyChanged("Version");
        }

        public async Task ReloadFirmwareVersionState()
        {
            try
            {
                var latest = await FirmwareService.QueryVersionCachedAsync(DbModel.ManufacturerId, DbModel.ProductId, DbModel.ProfileId);
                VersionNew = latest;
                // This is an exact equality test, so any version that differs, whether higher or
                // lower, counts as not up to date.
                IsUpToDate = latest == DbModel.FirmwareVersion;
            }
            catch
            {
                // A failed query is shown as up to date, so the row shows checked rather than
                // download. VersionNew keeps whatever value it held before the call.
                IsUpToDate = true;
            }
        }
    }
}
