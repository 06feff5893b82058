/*
 * Shows a day's statistics chart and opens an hour-level page when a chart point is tapped. A tap
 * runs the view model's HourViewCommand, and the page pushes the hour page when the view model
 * raises HourViewRequested.
 */
using Syrivan.Smart.ViewModels;
using Syncfusion.SfChart.XForms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Syrivan.Smart.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ManageStatisticsGraphDayPage : ContentPage
    {
        public ManageStatisticsGraphDayViewModel ViewModel => BindingContext as ManageStatisticsGraphDayViewModel;

        public ManageStatisticsGraphDayPage()
        {

        }
        public ManageStatisticsGraphDayPage(ManageStatisticsGraphDayViewModel viewModel)
        {
            InitializeComponent();
            BindingContext = viewModel;
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            // The page subscribes here rather than in the constructor so it listens to whichever
            // view model becomes its binding context.
            ViewModel.HourViewRequested += OnHourViewRequested;
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            await ViewModel.OnAppearing();
        }

        private void Chart_SelectionChanging(object sender, ChartSelectionChangingEventArgs e)
        {
            // Cancelling stops the chart from marking the point as selected. The tapped point's
            // index goes to the command instead.
            e.Cancel = true;
            ViewModel.HourViewCommand.Execute(e.SelectedDataPointIndex);
        }
        private async void OnHourViewRequested(object sender, ManageStatisticsGraphHourViewModel e)
        {
            // The hour view model comes from the event, so this page only handles navigation.
            await Navigation.PushAsync(new ManageStatisticsGraphHourPage(e));
        }
    }
}
