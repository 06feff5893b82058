/*
 * Wraps one stored zone for a list row, reading the name, location and icon path from the ZdbZone
 * on each access. It also holds a signal strength value: Rssi starts at -100, and each change
 * raises the quantized level and its icon, which SignalStrengthHelper and IconHelper derive from
 * Rssi.
 */
using Syrivan.Smart.Common;
using Syrivan.Smart.Helpers;
using Syrivan.Zdb.Models;

namespace Syrivan.Smart.ViewModels
{
    public class ZoneListItemViewModel : ViewModelBase
    {
        public ZdbZone DbModel { get; }

        public string Name => DbModel.Name;

        public string Icon => IconHelper.GetPlaceIconResourcePath(DbModel.Icon);

        public string Location => DbModel.Location;

        private int rssi = -100;

        public int Rssi
        {
            get => rssi;
            set
            {
                SetProperty(ref rssi, value);
                // Both derived properties read Rssi, so they must be raised here for the bindings
                // to update.
                OnPropertyChanged(nameof(QuantizedRssi));
                OnPropertyChanged(nameof(QuantizedRssiIcon));
            }
        }

        public SignalStrengthLevel QuantizedRssi => SignalStrengthHelper.QuantizeRssi(Rssi);

        public string QuantizedRssiIcon => IconHelper.GetSignalStrengthIconResourcePath(QuantizedRssi);

        public ZoneListItemViewModel(ZdbZone dbModel)
        {
            DbModel = dbModel;
        }
    }
}
