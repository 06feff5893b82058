/*
 * Shows a week chart of statistics: tapping a data point runs the view model's day command, and
 * when the view model raises DayViewRequested the page pushes a day chart page for the day view
 * model it supplies.
 */
using System;

using Syrivan.Smart.ViewModels;
using Syncfusion.SfChart.XForms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Syrivan.Smart.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ManageStatisticsGraphWeekPage : ContentPage
    {
        public ManageStatisticsGraphWeekViewModel ViewModel => BindingContext as ManageStatisticsGraphWeekViewModel;

        public ManageStatisticsGraphWeekPage()
        {
        }

        public ManageStatisticsGraphWeekPage(ManageStatisticsGraphWeekViewModel viewModel)
        {
            InitializeComponent();

            // Setting the context after InitializeComponent fires OnBindingContextChanged, which
            // subscribes to DayViewRequested.
            BindingContext = viewModel;
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            ViewModel.DayViewRequested += OnDayViewRequested;
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            await ViewModel.OnAppearing();
        }

        private void Chart_SelectionChanging(object sender, ChartSelectionChangingEventArgs e)
        {
            // Cancelling stops the chart from marking the point as selected; the tap is passed on
            // as the point's index instead.
            e.Cancel = true;

            ViewModel.DayViewCommand.Execute(e.SelectedDataPointIndex);
        }

        private async void OnDayViewRequested(object sender, ManageStatisticsGraphDayViewModel e)
        {
            // Pushes onto this page's navigation stack, so back returns to the week chart.
            await Navigation.PushAsync(new ManageStatisticsGraphDayPage(e));
        }
    }
}
