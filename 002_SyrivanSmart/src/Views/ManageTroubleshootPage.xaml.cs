/*
 * Connects the troubleshooting view model to navigation: the page installs a handler that turns
 * the model's push requests into new pages.
 */
using Syrivan.Smart.ViewModels;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Syrivan.Smart.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ManageTroubleshootPage : ContentPage
    {
        /// <summary>
        /// Null when the binding context is any other type.
        /// </summary>
        public ManageTroubleshootViewModel ViewModel => this.BindingContext as ManageTroubleshootViewModel;

        public ManageTroubleshootPage()
        {
            InitializeComponent();
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            // Rerun on each context change; the binding context must be a
            // ManageTroubleshootViewModel here.
            this.ViewModel.NavigationPushRequested = async pushType =>
            {
                switch (pushType)
                {
                    case ManageTroubleshootViewModel.PushType.RecoverOrphanedDevices:
                        await Navigation.PushAsync(new ManageTroubleshootOrphanedDeviceRecoveryPage());
                        break;
                }
            };
        }
    }
}
