/*
 * Supplies the About screen's display strings: the app version read from Xamarin.Essentials
 * AppInfo, and a fixed tag.
 */
using System;
using Syrivan.Smart.Common;
using Xamarin.Essentials;

namespace Syrivan.Smart.ViewModels
{
    public class AboutViewModel : ViewModelBase
    {
        public string VersionText => $"Version {AppInfo.VersionString}";
        public string VersionTag => "(release-201906071020-builduser-vsappctr)";
    }
}
