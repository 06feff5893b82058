using Syrivan.Zdb.Models;

namespace Syrivan.Smart.ViewModels
{
    /// <summary>
    /// List item for a member device of a group; it shows the same name, icon and property icons
    /// as the device list.
    /// </summary>
    public class ManageGroupDeviceListItemViewModel : ManageDeviceListItemViewModel
    {
        public ManageGroupDeviceListItemViewModel(ZdbDevice dbModel) : base(dbModel)
        {
        }
    }
}
