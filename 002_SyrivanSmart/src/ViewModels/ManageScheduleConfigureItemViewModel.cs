/*
 * Gives the schedule configuration screen one row shape for two kinds of schedule entry, a single
 * device or a group. The base class keeps the entity as an object with a protected setter. Each
 * subclass stores its own entity type in its constructor, casts it back with "as", and maps Type,
 * Name, Icon, MeshAddress and Level from the entity and the device or group it links to.
 */
using Syrivan.Zdb;
using Syrivan.Zdb.Models;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.Localization;

namespace Syrivan.Smart.ViewModels
{
    public abstract class ManageScheduleConfigureItemViewModel : Common.ViewModelBase, IManageSceneScheduleConfigureItem
    {
        /// <summary>
        /// Only subclasses can set this, and each constructor stores the matching type, so the
        /// casts below find the expected type.
        /// </summary>
        public object DbModel { get; protected set; }

        public abstract string Type { get; }
        public abstract string Name { get; }
        public abstract string Icon { get; }
        public abstract ushort MeshAddress { get; }

        public abstract byte Level { get; }
    }

    public class ManageScheduleDeviceConfigureItemViewModel : ManageScheduleConfigureItemViewModel
    {
        /// <summary>
        /// The linked Device must be loaded, since Name, Icon and MeshAddress read through it.
        /// </summary>
        public ZdbScheduleDevice NativeDbModel => DbModel as ZdbScheduleDevice;

        public override string Type => Translator.GetString(TranslationKeys.ObjectTypeDevices);
        public override string Name => NativeDbModel.Device.Name;
        /// <summary>
        /// Devices take their icon from the device icon set, while groups below use the place icon
        /// set.
        /// </summary>
        public override string Icon => IconHelper.GetDeviceIconResourcePath(NativeDbModel.Device.Icon);
        public override ushort MeshAddress => NativeDbModel.Device.MeshAddress;
        public override byte Level => NativeDbModel.Level;

        public ManageScheduleDeviceConfigureItemViewModel(ZdbScheduleDevice dbModel)
        {
            DbModel = dbModel;
        }
    }

    public class ManageScheduleGroupConfigureItemViewModel : ManageScheduleConfigureItemViewModel
    {
        /// <summary>
        /// The linked Group must be loaded, since Name, Icon and MeshAddress read through it.
        /// </summary>
        public ZdbScheduleGroup NativeDbModel => DbModel as ZdbScheduleGroup;

        public override string Type => Translator.GetString(TranslationKeys.ObjectTypeGroups);
        public override string Name => NativeDbModel.Group.Name;
        public override string Icon => IconHelper.GetPlaceIconResourcePath(NativeDbModel.Group.Icon);
        public override ushort MeshAddress => NativeDbModel.Group.MeshAddress;
        public override byte Level => NativeDbModel.Level;

        public ManageScheduleGroupConfigureItemViewModel(ZdbScheduleGroup dbModel)
        {
            DbModel = dbModel;
        }
    }
}
