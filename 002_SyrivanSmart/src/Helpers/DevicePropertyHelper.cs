/*
 * Builds the property view models for a device from its configuration entries. A luminance sensor
 * item is added first and a motion sensor item second, each only when its enabling entry converts
 * to true, and a device with neither gets an empty list.
 */
using Syrivan.Smart.ViewModels;
using Syrivan.Zdb.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Syrivan.Smart.Helpers
{
    public static class DevicePropertyHelper
    {
        public static IEnumerable<DevicePropertyItemViewModel> GetViewModels(ZdbDevice device)
        {
            List<DevicePropertyItemViewModel> result = new List<DevicePropertyItemViewModel>();

            /* Luminance Sensor */
            var lsEnabledConfig = device.Configurations.Where(x => x.Name == "LsEnabled");
            // Only the first entry named LsEnabled is read, and a missing entry counts as disabled
            // instead of failing.
            if ((lsEnabledConfig.Count() != 0) && Convert.ToBoolean(lsEnabledConfig.First().Value))
            {
                result.Add(new DevicePropertyItemViewModel("LuminanceSensor"));
            }

            /* Motion Sensor */
            var msEnabledConfig = device.Configurations.Where(x => x.Name == "MsEnabled");
            if ((msEnabledConfig.Count() != 0) && Convert.ToBoolean(msEnabledConfig.First().Value))
            {
                result.Add(new DevicePropertyItemViewModel("MotionSensor"));
            }

            return result;
        }
    }
}
