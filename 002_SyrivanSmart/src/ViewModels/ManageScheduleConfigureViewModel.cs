/*
 * Supplies the schedule-specific pieces for the shared scene and schedule configuration view
 * model. These are DbModel's group and device members, the schedule's level slot and preview
 * level, new schedule join rows and the schedule level popup.
 */
using Syrivan.BradeFen.Command;
using Syrivan.Smart.Helpers;
using Syrivan.Zdb.Models;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Syrivan.Smart.ViewModels
{
    /// <summary>
    /// Configures which devices and groups take part in a schedule and at what level.
    /// </summary>
    public class ManageScheduleConfigureViewModel : ManageSceneScheduleConfigureViewModel
    {
        public ZdbSchedule DbModel { get; set; }

        /// <summary>
        /// Groups are yielded before devices, the order the base's enforce relies on.
        /// </summary>
        protected override IEnumerable<IManageSceneScheduleConfigureItem> GetConfigurations() =>
            DbModel.ScheduleGroups.Select(x => (IManageSceneScheduleConfigureItem)new ManageScheduleGroupConfigureItemViewModel(x))
                .Concat(DbModel.ScheduleDevices.Select(x => new ManageScheduleDeviceConfigureItemViewModel(x)));

        protected override IEnumerable<ZdbDevice> MemberDevices => DbModel.ScheduleDevices.Select(x => x.Device);

        /// <summary>
        /// Schedule 1 writes ScheduleLevelMin, and schedule 4 writes ScheduleLevelMin + 3.
        /// </summary>
        protected override BsConfigType Slot => BsConfigType.ScheduleLevelMin + DbModel.ScheduleNumber - 1;

        protected override byte PreviewLevel => LevelHelper.GetScheduleLevel(DbModel.ScheduleNumber);

        /// <summary>
        /// The base adds the row built here to the context only after the slot write went out.
        /// </summary>
        protected override object NewMember(ZdbDevice device, byte level) =>
            new ZdbScheduleDevice { ScheduleId = DbModel.ScheduleId, DeviceId = device.DeviceId, Level = level };

        protected override object NewMember(ZdbGroup group, byte level) =>
            new ZdbScheduleGroup { ScheduleId = DbModel.ScheduleId, GroupId = group.GroupId, Level = level };

        /// <summary>
        /// The popup opens at the given level, and its Level after ShowAsync completes is the
        /// result.
        /// </summary>
        protected override async Task<byte> ShowLevelPopupAsync(byte level)
        {
            var levelPopup = new ManageScheduleLevelPopupViewModel { Level = level };
            await Helpers.SchedulePopupHelper.ShowAsync(levelPopup);
            return levelPopup.Level;
        }
    }
}
