/*
 * Password entry popup whose buttons and back key forward to commands on its view model. Cancel
 * removes the popup directly, while Done relies on the view model raising CloseRequested, which
 * the page answers by removing itself, animated, from the popup navigation stack.
 */
using System;

using Xamarin.Forms;
using Syrivan.Smart.ViewModels;
using Xamarin.Forms.Xaml;
using Rg.Plugins.Popup.Services;
using Rg.Plugins.Popup.Pages;

namespace Syrivan.Smart.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PasswordInputPopupPage : PopupPage
    {
        /// <summary>
        /// Null whenever the binding context is not this view model type.
        /// </summary>
        public PasswordInputPopupViewModel ViewModel
            => BindingContext as PasswordInputPopupViewModel;

        public PasswordInputPopupPage()
        {
        }

        public PasswordInputPopupPage(PasswordInputPopupViewModel vm)
        {
            InitializeComponent();

            BindingContext = vm;
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            ViewModel.CloseRequested += OnCloseRequested;
        }

        protected override bool OnBackButtonPressed()
        {
            ViewModel.CancelCommand.Execute(null);
            // Returning false leaves the default back handling to run after the cancel command.
            return false;
        }

        async void OnCloseRequested(object sender, EventArgs e)
        {
            await PopupNavigation.Instance.RemovePageAsync(this, true);
        }

        async void ButtonCancel_Clicked(object sender, EventArgs e)
        {
            ViewModel.CancelCommand.Execute(null);
            await PopupNavigation.Instance.RemovePageAsync(this, true);
        }

        void ButtonDone_Clicked(object sender, EventArgs e)
        {
            // Closing is left to the view model raising CloseRequested.
            ViewModel.DoneCommand.Execute(null);
        }
    }
}
