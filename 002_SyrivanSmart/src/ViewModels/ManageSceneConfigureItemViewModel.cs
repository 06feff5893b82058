/*
 * Turns scene device rows and scene group rows into one list-item shape: a type label, name, icon
 * path, mesh address and level. The base class stores the row as object. Each subclass casts it
 * back with as and reads display values through the linked device or group.
 */
using Syrivan.Smart.Common;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.Localization;
using Syrivan.Smart.Services;
using Syrivan.Zdb;
using Syrivan.Zdb.Models;
using System;
using Xamarin.Forms;

namespace Syrivan.Smart.ViewModels
{
    public abstract class ManageSceneConfigureItemViewModel : ViewModelBase, IManageSceneScheduleConfigureItem
    {
        public abstract string Type { get; }
        public abstract string Name { get; }
        public abstract string Icon { get; }
        public abstract ushort MeshAddress { get; }
        public abstract byte Level { get; }
        /// <summary>
        /// The setter is protected, so only the subclass constructors set it, each with its own row
        /// type. Any other type makes NativeDbModel null, and then Name, Icon, MeshAddress and
        /// Level throw.
        /// </summary>
        public object DbModel { get; protected set; }
    }

    public class ManageSceneDeviceConfigureItemViewModel : ManageSceneConfigureItemViewModel
    {
        public ZdbSceneDevice NativeDbModel => DbModel as ZdbSceneDevice;

        public override string Type => Translator.GetString("ObjectTypeDevices");
        /// <summary>
        /// Needs the Device navigation loaded on the row; a null Device throws here and in the
        /// other device-based getters.
        /// </summary>
        public override string Name => NativeDbModel.Device.Name;
        public override string Icon => IconHelper.GetDeviceIconResourcePath(NativeDbModel.Device.Icon);
        public override ushort MeshAddress => NativeDbModel.Device.MeshAddress;
        public override byte Level => NativeDbModel.Level;

        public ManageSceneDeviceConfigureItemViewModel(ZdbSceneDevice dbModel)
        {
            DbModel = dbModel;
        }
    }

    public class ManageSceneGroupConfigureItemViewModel : ManageSceneConfigureItemViewModel
    {
        public ZdbSceneGroup NativeDbModel => DbModel as ZdbSceneGroup;

        public override string Type => Translator.GetString("ObjectTypeGroups");
        public override string Name => NativeDbModel.Group.Name;
        /// <summary>
        /// Groups take their icon path from the place icon set, as scenes do, not from the device
        /// icon set.
        /// </summary>
        public override string Icon => IconHelper.GetPlaceIconResourcePath(NativeDbModel.Group.Icon);
        public override ushort MeshAddress => NativeDbModel.Group.MeshAddress;
        public override byte Level => NativeDbModel.Level;

        public ManageSceneGroupConfigureItemViewModel(ZdbSceneGroup dbModel)
        {
            DbModel = dbModel;
        }
    }
}
