/*
 * Wraps one stored device for a statistics list, exposing its name, icon path, profile name and
 * property icons.
 */
using System;
using Syrivan.Smart.Common;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.Models;
using Syrivan.Zdb.Models;

namespace Syrivan.Smart.ViewModels
{
    public class ManageStatisticsListItemViewModel : ViewModelBase
    {
        internal Object Layout { get; set; }

        public ZdbDevice DbModel { get; }

        /// <summary>
        /// Name, Icon and ProfileName are recomputed from DbModel on each read, whereas
        /// PropertyIcons is built once in the constructor.
        /// </summary>
        public string Name => DbModel.Name;

        public string Icon => IconHelper.GetDeviceIconResourcePath(DbModel.Icon);

        public string ProfileName => ProfileInformationHelper.GetName(DbModel.ProfileId);

        public VerboseObservableCollection<DevicePropertyItemViewModel> PropertyIcons { get; }

        public ManageStatisticsListItemViewModel(ZdbDevice dbModel)
        {
            DbModel = dbModel;
            PropertyIcons = new VerboseObservableCollection<DevicePropertyItemViewModel>(DevicePropertyHelper.GetViewModels(dbModel));
        }
    }
}
