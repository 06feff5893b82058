/*
 * Wraps one database device for display, exposing its name, its icon resource path and a localized
 * string built from the count of its GroupDevices entries.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using Syrivan.Smart.Common;
using Syrivan.Smart.Models;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.Localization;
using Syrivan.Zdb.Models;

namespace Syrivan.Smart.ViewModels {
    public class ManageGroupDeviceAddItemViewModel : ViewModelBase
    {
        public ZdbDevice DbModel { get; }
        public string Name { get { return DbModel.Name; } }
        public string Icon        { get { return IconHelper.GetDeviceIconResourcePath(DbModel.Icon); } }
        public int GroupCount { get; }
        /// <summary>
        /// Fills the localized template with GroupCount each time it is read.
        /// </summary>
        public string GroupCountString { get { return Translator.GetFormattedString("DescriptionDeviceGroupMembershipCount", GroupCount); } }

        public ManageGroupDeviceAddItemViewModel(ZdbDevice device) 
        {
            DbModel = device;
            // Counted only once, here, so GroupCount keeps this value even if the device's
            // GroupDevices change later.
            GroupCount = device.GroupDevices.Count();
        }
    }

}
