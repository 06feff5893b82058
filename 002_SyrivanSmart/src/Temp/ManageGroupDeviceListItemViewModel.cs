// TEMPORARY scaffold: delete this file when the real ManageGroupDeviceListItemViewModel is written.
namespace Syrivan.Smart.ViewModels
{
    public class ManageGroupDeviceListItemViewModel : Syrivan.Smart.Common.ViewModelBase
    {
        public ManageGroupDeviceListItemViewModel() { }
        public ManageGroupDeviceListItemViewModel(params object[] arguments) { }
        public dynamic DbModel { get; set; }
        public dynamic Layout { get; set; }
    }
}
