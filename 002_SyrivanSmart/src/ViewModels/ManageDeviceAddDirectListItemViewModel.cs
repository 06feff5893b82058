/*
 * Wraps one scan result for the direct add list, keeping its advertisement and signal strength and
 * deriving the id text, device icon and signal icon from them.
 */
using Syrivan.BradeFen;
using Syrivan.Smart.Common;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.Services;

namespace Syrivan.Smart.ViewModels
{
    /// <summary>
    /// A factory-new device seen advertising the default mesh, with the signal strength of its
    /// advert.
    /// </summary>
    public class ManageDeviceAddDirectListItemViewModel : ViewModelBase
    {
        public MeshRspAdvertisement Advertisement { get; }

        /// <summary>
        /// X08 gives eight upper-case hex digits, zero-padded: 0x1A2B becomes 00001A2B.
        /// </summary>
        public string DeviceId => Advertisement.DeviceId.ToString("X08");
        public string IconResource => IconHelper.GetDeviceIconResourcePath(ProfileInformationHelper.GetDefaultIcon(Advertisement.ProfileId));

        public int Rssi { get; }
        public string QuantizedRssiIcon => IconHelper.GetSignalStrengthIconResourcePath(SignalStrengthHelper.QuantizeRssi(Rssi));

        public ManageDeviceAddDirectListItemViewModel(MeshDeviceInformation information)
        {
            Advertisement = information.Advertisement;
            // The RSSI is copied once, so the entry does not follow later adverts.
            Rssi = information.Device.Rssi;
        }
    }
}
