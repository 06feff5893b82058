/*
 * Code-behind for a page that passes appearance and toolbar events to its view model. While the
 * page is shown, it turns off the main page's gesture. It opens an accordion item the first time
 * the page appears and ignores apply once closing has started.
 */
using System;
using System.Threading.Tasks;
using Syrivan.Smart.ViewModels;
using Xamarin.CustomControls;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Syrivan.Smart.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ManageGroupConfigurePage : ContentPage
    {
        public ManageGroupConfigureViewModel ViewModel => BindingContext as ManageGroupConfigureViewModel;

        public ManageGroupConfigurePage()
        {
            InitializeComponent();
        }

        bool isCloseRequested = false;
        bool isInitialized = false;

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            await ViewModel.OnAppearing();
            // This runs on every appearance, after the view model finishes; OnDisappearing turns
            // the gesture back on.
            App.GetMainPage().IsGestureEnabled = false;

            // Later appearances leave the accordion as the user left it.
            if (!isInitialized)
            {
                BaseAccordionItemView.IsOpen = true;
                isInitialized = true;
            }
        }

        protected override void OnDisappearing()
        {
            App.GetMainPage().IsGestureEnabled = true;
            base.OnDisappearing();
        }

        async void OnCloseRequested(object sender, EventArgs e)
        {
            // Because the flag is set before the 500 ms delay, an apply click during that wait
            // does nothing.
            isCloseRequested = true;
            await Task.Delay(500);
            await Navigation.PopAsync();
        }

        void TbUndo_Clicked(object sender, EventArgs e)
        {
            this.ViewModel.UndoCommand.Execute(null);
        }

        void TbApply_Clicked(object sender, EventArgs e)
        {
            if(!isCloseRequested)
                this.ViewModel.ApplyCommand.Execute(null);
        }
    }
}
