/*
 * Wraps one device configuration as a selectable row for copying configurations. It shows a
 * localized profile label, chosen by the model's runtime type, next to the model's name. A
 * Selected flag is updated through SetProperty.
 */
using Syrivan.Smart.Common;
using Syrivan.Smart.Localization;
using Syrivan.Smart.Models;

namespace Syrivan.Smart.ViewModels
{
    public class ManageDeviceConfigureCopyItemViewModel : ViewModelBase
    {
        public DeviceConfiguration Model { get; }

        public string Profile
        {
            get
            {
                // The type checks run in order and the first match wins; a model of none of the
                // six types shows the untranslated text Unknown.
                if (Model is DeviceBsConfiguration)
                    return Translator.GetString("ConfigurationTypeBaseConfiguration");
                else if (Model is DeviceLtConfiguration)
                    return Translator.GetString("ConfigurationTypeLightConfiguration");
                else if (Model is DeviceLiConfiguration)
                    return Translator.GetString("ConfigurationTypeLightInterfaceConfiguration");
                else if (Model is DeviceDlConfiguration)
                    return Translator.GetString("ConfigurationTypeDaliLightInterfaceConfiguration");
                else if (Model is DeviceMsConfiguration)
                    return Translator.GetString("ConfigurationTypeMotionSensorConfiguration");
                else if (Model is DeviceLsConfiguration)
                    return Translator.GetString("ConfigurationTypeLuminanceSensorConfiguration");
                else return "Unknown";
            }
        }

        public string Name
        {
            get
            {
                // Read from Model on each get, so Model must not be null.
                return Model.Name;
            }
        }

        /// <summary>
        /// Every new row starts unselected.
        /// </summary>
        bool selected = false;
        public bool Selected
        {
            get
            {
                return selected;
            }
            set
            {
                // The backing field is passed by reference so SetProperty can write it.
                SetProperty(ref selected, value, nameof(Selected));
            }
        }

        /// <summary>
        /// Model is assigned only here and cannot be replaced, so Profile stays fixed for the row's
        /// lifetime.
        /// </summary>
        public ManageDeviceConfigureCopyItemViewModel(DeviceConfiguration model)
        {
            Model = model;
        }
    }
}
