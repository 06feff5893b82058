using Syrivan.Smart.Common;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.Localization;
using Syrivan.Zdb.Models;
using Xamarin.Forms;

namespace Syrivan.Smart.ViewModels
{
    /// <summary>
    /// Wraps a group for filtering and shows its raw Icon value, unlike
    /// GroupSelectPopupItemViewModel, which resolves a resource path.
    /// </summary>
    public class FilterGroupViewModel : ViewModelBase
    {
        public ZdbGroup DbModel { get; }

        public string Name => DbModel.Name;
        public string Icon => DbModel.Icon;

        public FilterGroupViewModel(ZdbGroup dbModel)
        {
            DbModel = dbModel;
        }
    }
    public class GroupSelectPopupItemViewModel : ViewModelBase
    {
        /// <summary>
        /// Gets the database model.
        /// </summary>
        /// <value>
        /// The database model.
        /// </value>
        public ZdbGroup DbModel { get; }

        public string Name => DbModel.Name;
        /// <summary>
        /// Turns the stored icon value into a place icon resource path for display.
        /// </summary>
        public string Icon => IconHelper.GetPlaceIconResourcePath(DbModel.Icon);
        /// <summary>
        /// Configuration groups show the configuration class name; all other groups show the
        /// control class name.
        /// </summary>
        public string ClassName => DbModel.IsConfigurationGroup ? Translator.GetString("ClassNameConfiguration") : Translator.GetString("ClassNameControl");

        public GroupSelectPopupItemViewModel(ZdbGroup dbModel)
        {
            DbModel = dbModel;
        }
    }
}
