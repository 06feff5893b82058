/*
 * Wraps one schedule entity for a list row and exposes its name and icon resource path, both read
 * from the entity each time they are requested.
 */
using Syrivan.Smart.Common;
using Syrivan.Smart.Helpers;
using Syrivan.Zdb.Models;

namespace Syrivan.Smart.ViewModels
{
    public class ManageScheduleListItemViewModel : ViewModelBase
    {
        internal object Layout { get; set; }

        public ZdbSchedule scheduleDbModel { get; }

        public string scheduleName
        {
            get { return scheduleDbModel.Name; }
        }

        public string scheduleIcon
        {
            get { return IconHelper.GetPlaceIconResourcePath(scheduleDbModel.Icon); }
        }

        public ManageScheduleListItemViewModel(ZdbSchedule dbModel)
        {
            scheduleDbModel = dbModel;
        }
    }
}
