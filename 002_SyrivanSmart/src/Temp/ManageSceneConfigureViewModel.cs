// TEMPORARY scaffold: delete this file when the real ManageSceneConfigureViewModel is written.
namespace Syrivan.Smart.ViewModels
{
    public class ManageSceneConfigureViewModel : Syrivan.Smart.Common.ViewModelBase
    {
        public event System.EventHandler ItemsSourceChanging, ItemsSourceChanged;
        public ManageSceneConfigureViewModel() { }
        public ManageSceneConfigureViewModel(params object[] arguments) { }
        public dynamic AddCommand { get; set; }
        public dynamic ConfigurationEnforceCommand { get; set; }
        public dynamic ConfigurationIdentifyCommand { get; set; }
        public dynamic ConfigurationRemoveCommand { get; set; }
        public dynamic ConfigurationSetCommand { get; set; }
        public dynamic DbModel { get; set; }
        public dynamic EnforceCommand { get; set; }
        public dynamic PreviewCommand { get; set; }
        public dynamic OnAppearing() => null;
        public dynamic OnDisappearing() => null;
    }
}
