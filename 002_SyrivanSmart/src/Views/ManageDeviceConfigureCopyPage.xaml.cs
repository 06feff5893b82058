/*
 * Page for the copy-configuration view model: while visible it turns off the main page's gestures,
 * its apply click runs the view model's ApplyCommand, and the view model's CloseRequested event
 * pops the page off the navigation stack.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Syrivan.Smart.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ManageDeviceConfigureCopyPage : ContentPage
    {
        public ViewModels.ManageDeviceConfigureCopyViewModel ViewModel
        {
            // Yields null when the binding context is any other type.
            get => BindingContext as ViewModels.ManageDeviceConfigureCopyViewModel;
            set => BindingContext = value;
        }

        public ManageDeviceConfigureCopyPage()
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Turned back on in OnDisappearing, so gestures are off only while this page shows.
            App.GetMainPage().IsGestureEnabled = false;
        }

        protected override void OnDisappearing()
        {
            App.GetMainPage().IsGestureEnabled = true;

            base.OnDisappearing();
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            // Subscribes to the newly bound view model so its close request reaches
            // OnCloseRequested.
            this.ViewModel.CloseRequested += OnCloseRequested;
        }

        void TbApply_Clicked(object sender, EventArgs e)
        {
            ViewModel.ApplyCommand.Execute(null);
        }

        private void OnCloseRequested(object sender, EventArgs e)
        {
            Navigation.PopAsync();
        }
    }
}
