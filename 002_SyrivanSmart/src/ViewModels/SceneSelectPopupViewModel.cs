/*
 * Lets the user pick one scene of the active zone from a popup. On appearing, the popup view model
 * wraps each ZdbScene of ActiveZone in an item view model for display. Tapping an item completes
 * Task with that item's ZdbScene and closes the popup; cancelling cancels Task instead.
 */
using System.Linq;
using System.Threading.Tasks;
using Syrivan.Smart.Common;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.Models;
using Syrivan.Smart.Services;
using Syrivan.Zdb;
using Syrivan.Zdb.Models;
using Xamarin.Forms;

namespace Syrivan.Smart.ViewModels
{
    public class SceneSelectPopupItemViewModel : ViewModelBase
    {
        public ZdbScene DbModel { get; }

        public string Name => DbModel.Name;
        /// <summary>
        /// Computed on every read from the scene's Icon through IconHelper.
        /// </summary>
        public string Icon => IconHelper.GetPlaceIconResourcePath(DbModel.Icon);

        public SceneSelectPopupItemViewModel(ZdbScene dbModel)
        {
            DbModel = dbModel;
        }
    }

    public class SceneSelectPopupViewModel : ViewModelBase
    {
        const int ConnectionTimeout = 3000;
        const int RetryCount = 6;

        ZdbZone ActiveZone => App.GetActiveZone();
        MeshService MeshService => App.GetMeshService();
        ZdbContext DbContext => App.GetDbContext();

        VerboseObservableCollection<SceneSelectPopupItemViewModel> scenes;
        public VerboseObservableCollection<SceneSelectPopupItemViewModel> Scenes { get => scenes; set => SetProperty(ref scenes, value); }

        /// <summary>
        /// Replaces the whole collection, so the Scenes setter raises the change and the list
        /// matches the zone's current scenes with new item objects.
        /// </summary>
        public void ReloadScenes()
        {
            Scenes = new VerboseObservableCollection<SceneSelectPopupItemViewModel>(ActiveZone.Scenes.Select(x => new SceneSelectPopupItemViewModel(x)));
        }

        public void OnAppearing()
        {
            ReloadScenes();
        }

        /// <summary>
        /// Awaited by the caller through Task. Only the first TrySetResult or TrySetCanceled takes
        /// effect.
        /// </summary>
        TaskCompletionSource<ZdbScene> selectTcs = new TaskCompletionSource<ZdbScene>();
        public Command CancelCommand
        {
            get
            {
                return new Command(() =>
                {
                    selectTcs.TrySetCanceled();
                });
            }
        }

        SingleTapEnforcer selectSingleTap = new SingleTapEnforcer();
        public Command<SceneSelectPopupItemViewModel> TapCommand
        {
            get
            {
                return new Command<SceneSelectPopupItemViewModel>((item) =>
                {
                    // No Leave is called in this class, so only the first tap on a given instance
                    // reaches the completion source.
                    if (!selectSingleTap.TryEnter()) return;
                    selectTcs.TrySetResult(item.DbModel);
                    Close();
                });
            }
        }

        public Task<ZdbScene> Task => selectTcs.Task;
    }
}
