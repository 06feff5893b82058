/*
 * Shows a scene-picking popup whose behaviour lives in a SceneSelectPopupViewModel set as the
 * binding context. List taps and cancel actions go to the view model's commands, and its
 * CloseRequested event removes the popup. Screen orientation is locked while the popup is shown.
 */
namespace Syrivan.Smart.Views {
    using global::System;
    using global::Xamarin.Forms;
    using global::Xamarin.Forms.Xaml;
    
    
    [global::Xamarin.Forms.Xaml.XamlCompilationAttribute(global::Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
    public partial class SceneSelectPopupPage : global::Rg.Plugins.Popup.Pages.PopupPage {

        public Syrivan.Smart.ViewModels.SceneSelectPopupViewModel ViewModel
        {
            // Yields null when the binding context is not a SceneSelectPopupViewModel.
            get { return BindingContext as Syrivan.Smart.ViewModels.SceneSelectPopupViewModel; }
        }

        public SceneSelectPopupPage() { }

        public SceneSelectPopupPage(Syrivan.Smart.ViewModels.SceneSelectPopupViewModel vm)
        {
            this.InitializeComponent();
            // Assigning the binding context raises OnBindingContextChanged, which subscribes to
            // the view model's close event.
            this.BindingContext = vm;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            this.ViewModel.OnAppearing();
            Helpers.DeviceOrientationHelper.LockOrientation();
        }

        protected override void OnDisappearing()
        {
            Helpers.DeviceOrientationHelper.UnlockOrientation();
            base.OnDisappearing();
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            // Lets the view model dismiss the popup itself through OnCloseRequested.
            this.ViewModel.CloseRequested += this.OnCloseRequested;
        }

        protected override bool OnBackButtonPressed()
        {
            this.ViewModel.CancelCommand.Execute(null);
            return false;
        }

        async void OnCloseRequested(object sender, EventArgs e)
        {
            await Rg.Plugins.Popup.Services.PopupNavigation.Instance.RemovePageAsync(this);
        }

        void SceneListView_ItemTapped(object sender, Syncfusion.ListView.XForms.ItemTappedEventArgs e)
        {
            // Only record rows reach the tap command; other item types are ignored.
            if (e.ItemType == Syncfusion.ListView.XForms.ItemType.Record)
            {
                this.ViewModel.TapCommand.Execute(e.ItemData);
            }
        }

        async void ButtonCancel_Clicked(object sender, EventArgs e)
        {
            // Runs the cancel command, then removes the popup directly rather than waiting for
            // CloseRequested.
            this.ViewModel.CancelCommand.Execute(null);
            await Rg.Plugins.Popup.Services.PopupNavigation.Instance.RemovePageAsync(this);
        }
    }
}
