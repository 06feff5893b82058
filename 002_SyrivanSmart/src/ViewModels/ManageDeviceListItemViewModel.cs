/*
 * Wraps one ZdbDevice as a list row. Its name, icon path and profile name are read from the model
 * on every get.
 */
using Syrivan.Smart.Common;
using Syrivan.Smart.Helpers;
using Syrivan.Zdb.Models;

namespace Syrivan.Smart.ViewModels
{
    public class ManageDeviceListItemViewModel : ViewModelBase
    {
        internal object Layout { get; set; }

        // Name

        public ZdbDevice DbModel { get; }

        public string Name => 
            DbModel.Name;

        // Icon

        public string Icon => 
            IconHelper.GetDeviceIconResourcePath(DbModel.Icon);

        // ProfileName

        public string ProfileName =>
            ProfileInformationHelper.GetName(DbModel.ProfileId);

        // PropertyIcons

        public VerboseObservableCollection<DevicePropertyItemViewModel> PropertyIcons { get; }

        // Ctor

        public ManageDeviceListItemViewModel(ZdbDevice dbModel)
        {
            DbModel = dbModel;
            // Property icons are built once in the constructor, so later changes to the model do
            // not show until a new item is created.
            PropertyIcons = new VerboseObservableCollection<DevicePropertyItemViewModel>(
                DevicePropertyHelper.GetViewModels(dbModel));
        }
    }
}
