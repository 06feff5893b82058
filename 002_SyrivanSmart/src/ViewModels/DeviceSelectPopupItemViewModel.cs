/*
 * Wraps one zone device for a row in the single-select list, reading its name, icon path and
 * profile name from the stored model each time they are requested.
 */
using Xamarin.Forms;
using Syrivan.Smart.Common;
using Syrivan.Smart.Localization;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.Services;
using ZdbDevice = Syrivan.Zdb.Models.ZdbDevice;

namespace Syrivan.Smart.ViewModels
{
    public class DeviceSelectPopupItemViewModel : ViewModelBase
    {
        #region Properties
        public ZdbDevice DbModel { get; }

        public string Name => DbModel.Name;
        public string Icon => IconHelper.GetDeviceIconResourcePath(DbModel.Icon);
        public string ProfileName => ProfileInformationHelper.GetName(DbModel.ProfileId);
        #endregion

        #region Constructors
        public DeviceSelectPopupItemViewModel(ZdbDevice dbModel)
        {
            // Every display property reads from this model, so it must not be null.
            DbModel = dbModel;
        }
        #endregion
    }
}
