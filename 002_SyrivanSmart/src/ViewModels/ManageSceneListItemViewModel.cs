/*
 * Wraps one ZdbScene for the scene list. The name and icon are read from the entity on each access
 * and raise no change notification.
 */
using Syrivan.Smart.Common;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.Localization;
using Syrivan.Smart.Services;
using Syrivan.Zdb;
using Syrivan.Zdb.Models;
using Xamarin.Forms;

namespace Syrivan.Smart.ViewModels
{
    public class ManageSceneListItemViewModel : Common.ViewModelBase
    {
        public ZdbScene sceneDbModel { get; }
        public string sceneName => sceneDbModel.Name;
        /// <summary>
        /// Scenes use the same place icon set as places.
        /// </summary>
        public string sceneIcon => IconHelper.GetPlaceIconResourcePath(sceneDbModel.Icon);

        internal object Layout { get; set; }

        public ManageSceneListItemViewModel(ZdbScene dbModel)
        {
            sceneDbModel = dbModel;
        }
    }
}
