/*
 * Lets the user pick one schedule of the active zone from a popup, in the same way as the scene
 * selector. Each ZdbSchedule of ActiveZone is wrapped in an item that exposes its name and an icon
 * path. OnAppearing rebuilds two collections, Schedules and Schedule, from the same schedules. A
 * tap completes Task with the item's ZdbSchedule and closes the popup, and cancelling cancels
 * Task.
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
    /// <summary>
    /// A plain class, unlike the scene item; Name and Icon are read from DbModel on each access and
    /// raise no change notifications.
    /// </summary>
    public class ScheduleSelectPopupItemViewModel
    {
        public ZdbSchedule DbModel { get; }

        public string Name => DbModel.Name;
        public string Icon => IconHelper.GetPlaceIconResourcePath(DbModel.Icon);

        public ScheduleSelectPopupItemViewModel(ZdbSchedule dbModel)
        {
            DbModel = dbModel;
        }
    }

    public class ScheduleSelectPopupViewModel : ViewModelBase
    {
        const int ConnectionTimeout = 3000;
        const int ConnectionTime = 3000;
        const int RetryCount = 6;

        ZdbZone ActiveZone => App.GetActiveZone();
        MeshService MeshService => App.GetMeshService();
        ZdbContext DbContext => App.GetDbContext();

        VerboseObservableCollection<ScheduleSelectPopupItemViewModel> schedules;
        public VerboseObservableCollection<ScheduleSelectPopupItemViewModel> Schedules { get => schedules; set => SetProperty(ref schedules, value); }
        VerboseObservableCollection<ScheduleSelectPopupItemViewModel> schedule;
        public VerboseObservableCollection<ScheduleSelectPopupItemViewModel> Schedule { get => schedule; set => SetProperty(ref schedule, value); }

        /// <summary>
        /// Both collections are rebuilt from ActiveZone.Schedules each time, with new item objects
        /// in each.
        /// </summary>
        public void ReloadSchedule()
        {
            Schedules = new VerboseObservableCollection<ScheduleSelectPopupItemViewModel>(ActiveZone.Schedules.Select(x => new ScheduleSelectPopupItemViewModel(x)));
            // This collection holds different item instances wrapping the same ZdbSchedule
            // objects. The tap handler uses only item.DbModel, so an item from either list yields
            // the same schedule.
            Schedule = new VerboseObservableCollection<ScheduleSelectPopupItemViewModel>(ActiveZone.Schedules.Select(x => new ScheduleSelectPopupItemViewModel(x)));
        }

        public void OnAppearing()
        {
            ReloadSchedule();
        }

        /// <summary>
        /// Awaited through Task. Only the first TrySetResult or TrySetCanceled takes effect.
        /// </summary>
        TaskCompletionSource<ZdbSchedule> selectTcs = new TaskCompletionSource<ZdbSchedule>();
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
        public Command<ScheduleSelectPopupItemViewModel> TapCommand
        {
            get
            {
                return new Command<ScheduleSelectPopupItemViewModel>((item) =>
                {
                    // This class never calls Leave, so only the first tap on a given instance
                    // completes the selection.
                    if (!selectSingleTap.TryEnter()) return;
                    selectTcs.TrySetResult(item.DbModel);
                    Close();
                });
            }
        }

        public Task<ZdbSchedule> Task => selectTcs.Task;
    }


}
