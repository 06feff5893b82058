/*
 * A Xamarin.Forms page that takes an hour-statistics graph view model as its binding context and
 * hands its appearing event to that view model's async OnAppearing.
 */
using Syrivan.Smart.ViewModels;
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Syrivan.Smart.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ManageStatisticsGraphHourPage : ContentPage
    {
        /// <summary>
        /// Yields null when BindingContext is unset or is another type.
        /// </summary>
        public ManageStatisticsGraphHourViewModel ViewModel => BindingContext as ManageStatisticsGraphHourViewModel;

        public ManageStatisticsGraphHourPage()
        {            
        }

        public ManageStatisticsGraphHourPage(ManageStatisticsGraphHourViewModel viewModel)
        {
            InitializeComponent();
            // Assigned after InitializeComponent, so the page's XAML bindings resolve against this
            // view model.
            BindingContext = viewModel;
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            // Runs after the base handler. The await lets the view model load without blocking the
            // UI thread.
            await ViewModel.OnAppearing();
        }
    }
}
