// TEMPORARY scaffold: delete this file when the real ManageDeviceAddDirectListItemViewModel is written.
namespace Syrivan.Smart.ViewModels
{
    public class ManageDeviceAddDirectListItemViewModel : Syrivan.Smart.Common.ViewModelBase
    {
        public ManageDeviceAddDirectListItemViewModel() { }
        public ManageDeviceAddDirectListItemViewModel(params object[] arguments) { }
    }
}
