/*
 * Holds one device from a scan result together with its last signal strength, for a row in the
 * locator list. The device model is fixed by the constructor, and the signal level and icon are
 * recomputed from Rssi whenever they are read.
 */
using Syrivan.Smart.Common;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.Services;
using Syrivan.Zdb.Models;

namespace Syrivan.Smart.ViewModels
{
    public class DeviceLocatorPopupItemViewModel : ViewModelBase
    {
        #region Properties
        public ZdbDevice DbModel { get; }

        public string Name => DbModel.Name;
        public string Icon => IconHelper.GetDeviceIconResourcePath(DbModel.Icon);
        public string ProfileName => ProfileInformationHelper.GetName(DbModel.ProfileId);

        int rssi;
        public int Rssi
        {
            get => rssi;
            // QuantizedRssi and QuantizedRssiIcon have no backing field, so the setter raises
            // their change notices too so that bound views refresh.
            set
            {
                SetProperty(ref rssi, value);
                OnPropertyChanged(nameof(QuantizedRssi));
                OnPropertyChanged(nameof(QuantizedRssiIcon));
            }
        }

        /// <summary>
        /// For example, an Rssi of -60 gives "-60 dBm".
        /// </summary>
        public string RssiString => $"{Rssi} dBm";
        public SignalStrengthLevel QuantizedRssi => SignalStrengthHelper.QuantizeRssi(Rssi);
        public string QuantizedRssiIcon => IconHelper.GetSignalStrengthIconResourcePath(QuantizedRssi);
        #endregion

        #region Constructors
        public DeviceLocatorPopupItemViewModel(ZdbDevice dbModel, int rssi)
        {
            DbModel = dbModel;
            Rssi = rssi;
        }
        #endregion
    }
}
