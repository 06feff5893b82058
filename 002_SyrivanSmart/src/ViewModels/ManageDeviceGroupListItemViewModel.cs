/*
 * Presents a group as a list row: its name, its place icon resource path, and a localized class
 * label that tells configuration groups apart from control groups.
 */
using Syrivan.Smart.Common;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.Localization;
using Syrivan.Zdb.Models;

namespace Syrivan.Smart.ViewModels
{
    public class ManageDeviceGroupListItemViewModel : ViewModelBase
    {
        public ZdbGroup DbModel { get; }

        public ManageDeviceGroupListItemViewModel(ZdbGroup dbModel)
        {
            DbModel = dbModel;
        }

        public string Name => DbModel.Name;
        public string Icon => IconHelper.GetPlaceIconResourcePath(DbModel.Icon);
        public string ClassName => DbModel.IsConfigurationGroup ? Translator.GetString("ClassNameConfiguration") : Translator.GetString("ClassNameControl");
    }
}
