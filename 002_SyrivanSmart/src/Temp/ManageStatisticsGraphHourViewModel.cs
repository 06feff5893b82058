// TEMPORARY scaffold: delete this file when the real ManageStatisticsGraphHourViewModel is written.
namespace Syrivan.Smart.ViewModels
{
    public class ManageStatisticsGraphHourViewModel : Syrivan.Smart.Common.ViewModelBase
    {
        public ManageStatisticsGraphHourViewModel() { }
        public ManageStatisticsGraphHourViewModel(params object[] arguments) { }
        public dynamic OnAppearing() => null;
        public dynamic OnDisappearing() => null;
    }
}
