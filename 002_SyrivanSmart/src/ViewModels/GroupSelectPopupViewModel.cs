/*
 * Supplies the group picker popup and two wrappers that expose a ZdbGroup to the view. OnAppearing
 * fills Groups with every group of the active zone, with no exclusion list. A tap completes the
 * Task with the chosen group and closes the popup, and cancel cancels it. Identify hands the group
 * to the group-list identify command instead of talking to the mesh itself.
 */
using System.Linq;
using System.Threading.Tasks;
using Syrivan.Smart.Common;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.Localization;
using Syrivan.Zdb.Models;
using Xamarin.Forms;

namespace Syrivan.Smart.ViewModels
{
    public class FilterGroupViewModel : ViewModelBase
    {
        public ZdbGroup DbModel { get; }

        public string Name => DbModel.Name;
        /// <summary>
        /// Unlike the select item, this returns the stored icon value unchanged rather than a
        /// resource path.
        /// </summary>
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
        /// Converts the stored icon value into a place icon resource path through IconHelper on
        /// every read.
        /// </summary>
        public string Icon => IconHelper.GetPlaceIconResourcePath(DbModel.Icon);
        /// <summary>
        /// Configuration groups show the translated configuration class name, and every other group
        /// shows the control one.
        /// </summary>
        public string ClassName => DbModel.IsConfigurationGroup ? Translator.GetString("ClassNameConfiguration") : Translator.GetString("ClassNameControl");

        public GroupSelectPopupItemViewModel(ZdbGroup dbModel)
        {
            DbModel = dbModel;
        }
    }

    /// <summary>
    /// Group picker popup. Task completes with the chosen ZdbGroup or is cancelled; each instance
    /// serves one pick.
    /// </summary>
    public class GroupSelectPopupViewModel : ViewModelBase
    {
        ZdbZone ActiveZone => App.GetActiveZone();

        VerboseObservableCollection<GroupSelectPopupItemViewModel> groups;
        public VerboseObservableCollection<GroupSelectPopupItemViewModel> Groups { get => groups; set => SetProperty(ref groups, value); }

        public void OnAppearing()
        {
            Groups = new VerboseObservableCollection<GroupSelectPopupItemViewModel>(ActiveZone.Groups.Select(x => new GroupSelectPopupItemViewModel(x)));
        }

        TaskCompletionSource<ZdbGroup> selectTcs = new TaskCompletionSource<ZdbGroup>();
        public Command CancelCommand => new Command(() => selectTcs.TrySetCanceled());

        SingleTapEnforcer selectSingleTap = new SingleTapEnforcer();
        public Command<GroupSelectPopupItemViewModel> TapCommand => new Command<GroupSelectPopupItemViewModel>((item) =>
        {
            // Only the first accepted tap completes the Task and closes the popup; TrySetResult
            // also ignores a tap that comes after cancel.
            if (!selectSingleTap.TryEnter()) return;
            selectTcs.TrySetResult(item.DbModel);
            Close();
        });

        /// <summary>
        /// Identifies the group's members as the group list does.
        /// </summary>
        public Command<GroupSelectPopupItemViewModel> IdentifyCommand => new Command<GroupSelectPopupItemViewModel>((item) =>
        {
            // Builds a new group list view model and item on each call only to reuse its
            // GroupIdentifyCommand.
            new ManageGroupListViewModel().GroupIdentifyCommand.Execute(new ManageGroupListItemViewModel(item.DbModel));
        });

        public Task<ZdbGroup> Task => selectTcs.Task;
    }
}
