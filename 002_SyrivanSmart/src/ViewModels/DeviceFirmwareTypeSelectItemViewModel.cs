/*
 * Wraps one firmware type, given as a manufacturer, product and profile id, for display in a
 * selection list. The three ids are fixed by the constructor, and the names and icon are looked up
 * through helper classes each time they are read, so nothing is cached here.
 */
using Xamarin.Forms;
using Syrivan.Smart.Common;
using Syrivan.Smart.Localization;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.Services;
using Syrivan.Zdb.Models;

namespace Syrivan.Smart.ViewModels
{
    public class DeviceFirmwareTypeSelectItemViewModel : ViewModelBase
    {
        #region Properties
        public ushort ManufacturerId { get; }
        public string ManufacturerName => DeviceInformationHelper.GetManufacturerName(ManufacturerId);

        public ushort ProductId { get; }
        public string ProductName => DeviceInformationHelper.GetProductName(ProductId);

        public ushort ProfileId { get; }
        public string ProfileName => ProfileInformationHelper.GetName(ProfileId);

        /// <summary>
        /// The icon depends on both the product and the profile id, so two entries with the same
        /// product but different profiles can show different icons.
        /// </summary>
        public string Icon => IconHelper.GetDeviceTypeIcon(ProductId, ProfileId);
        #endregion

        #region Constructors
        public DeviceFirmwareTypeSelectItemViewModel(ushort manufacturerId, ushort productId, ushort profileId)
        {
            ManufacturerId = manufacturerId;
            ProductId = productId;
            ProfileId = profileId;
        }
        #endregion
    }
}
