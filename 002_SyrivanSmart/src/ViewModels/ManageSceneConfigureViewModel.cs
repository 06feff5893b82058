/*
 * Supplies the scene-specific pieces that the shared scene and schedule configuration view model
 * needs. These are DbModel's group and device members, the scene's level slot and preview level,
 * new scene join rows and the scene level popup. DbModel must be set before the base loads or
 * sends anything.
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
    /// Configures which devices and groups take part in a scene and at what level.
    /// </summary>
    public class ManageSceneConfigureViewModel : ManageSceneScheduleConfigureViewModel
    {
        public ZdbScene DbModel { get; set; }

        /// <summary>
        /// The cast types the sequence as the interface so that device items can be concatenated
        /// after the group items.
        /// </summary>
        protected override IEnumerable<IManageSceneScheduleConfigureItem> GetConfigurations() =>
            DbModel.SceneGroups.Select(x => (IManageSceneScheduleConfigureItem)new ManageSceneGroupConfigureItemViewModel(x))
                .Concat(DbModel.SceneDevices.Select(x => new ManageSceneDeviceConfigureItemViewModel(x)));

        protected override IEnumerable<ZdbDevice> MemberDevices => DbModel.SceneDevices.Select(x => x.Device);

        /// <summary>
        /// Scene 1 maps to SceneLevelMin and scene 3 to SceneLevelMin + 2.
        /// </summary>
        protected override BsConfigType Slot => BsConfigType.SceneLevelMin + DbModel.SceneNumber - 1;

        protected override byte PreviewLevel => LevelHelper.GetSceneLevel(DbModel.SceneNumber);

        /// <summary>
        /// The base hands the returned row to DbContext.Add only after the slot write went out.
        /// </summary>
        protected override object NewMember(ZdbDevice device, byte level) =>
            new ZdbSceneDevice { SceneId = DbModel.SceneId, DeviceId = device.DeviceId, Level = level };

        protected override object NewMember(ZdbGroup group, byte level) =>
            new ZdbSceneGroup { SceneId = DbModel.SceneId, GroupId = group.GroupId, Level = level };

        /// <summary>
        /// The popup opens at the given level; whatever Level holds once ShowAsync completes is
        /// returned.
        /// </summary>
        protected override async Task<byte> ShowLevelPopupAsync(byte level)
        {
            var levelPopup = new ManageSceneLevelPopupViewModel { Level = level };
            await ScenePopupHelper.ShowAsync(levelPopup);
            return levelPopup.Level;
        }
    }
}
