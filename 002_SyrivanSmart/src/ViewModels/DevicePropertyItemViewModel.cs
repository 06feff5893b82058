/*
 * Keeps one icon name given to the constructor and turns it into a resource path through
 * IconHelper each time Icon is read.
 */
using Xamarin.Forms;
using Syrivan.Smart.Common;
using Syrivan.Smart.Helpers;

namespace Syrivan.Smart.ViewModels
{
    public class DevicePropertyItemViewModel : ViewModelBase
    {
        #region Properties
        string icon;
        public string Icon => IconHelper.GetPropertyIconResourcePath(icon);
        #endregion

        #region Constructors
        public DevicePropertyItemViewModel(string icon)
        {
            this.icon = icon;
        }
        #endregion
    }
}
