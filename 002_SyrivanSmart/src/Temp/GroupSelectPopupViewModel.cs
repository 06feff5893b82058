// TEMPORARY scaffold: delete this file when the real GroupSelectPopupViewModel is written.
namespace Syrivan.Smart.ViewModels
{
    public class GroupSelectPopupViewModel : Syrivan.Smart.Common.ViewModelBase
    {
        public GroupSelectPopupViewModel() { }
        public GroupSelectPopupViewModel(params object[] arguments) { }
        public dynamic CancelCommand { get; set; }
        public dynamic IdentifyCommand { get; set; }
        public dynamic TapCommand { get; set; }
        public dynamic Task { get; set; }
        public dynamic OnAppearing() => null;
        public dynamic OnDisappearing() => null;
    }
}
