/*
 * Hosts a device configuration page that turns each configuration view model it receives into a
 * collapsible accordion section, and passes toolbar taps to the page view model's commands. Each
 * incoming view model is matched by type to a content view and a translated title, then wrapped in
 * an AccordionItemView appended to ConfigurationAccordionView, so sections appear in the order
 * they arrive. Tapping a section hands its content's binding context back to the view model for
 * loading. A one-way close flag guards both the delayed pop and the apply command, and the main
 * page's gesture is disabled while this page is shown.
 */
using System;
using System.Threading.Tasks;
using Syrivan.Smart.Localization;
using Syrivan.Smart.ViewModels;
using Xamarin.CustomControls;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Syrivan.Smart.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ManageDeviceConfigurePage : ContentPage
	{
        /// <summary>
        /// Set by the first close request and never cleared, so later close requests and apply taps
        /// are ignored for the rest of this page's life.
        /// </summary>
        private bool isCloseRequested;

        /// <summary>
        /// Null when the binding context is another type; every handler below dereferences it, so
        /// the page needs a ManageDeviceConfigureViewModel as its binding context.
        /// </summary>
        public ManageDeviceConfigureViewModel ViewModel => this.BindingContext as ManageDeviceConfigureViewModel;

        public ManageDeviceConfigurePage()
        {
            InitializeComponent();
        }

        protected async override void OnAppearing()
        {
            base.OnAppearing();
            // The gesture is switched off only after the view model's appearing work finishes,
            // because the await comes first.
            await this.ViewModel.OnAppearing();
            App.GetMainPage().IsGestureEnabled = false;
        }

        protected override void OnDisappearing()
        {
            // Restores the main page gesture that OnAppearing turned off.
            App.GetMainPage().IsGestureEnabled = true;
            base.OnDisappearing();
        }

        private async void OnCloseRequested(object sender, EventArgs e)
        {
            // The flag is set before the first await, so a second request arriving during the
            // delay returns here instead of popping the page twice.
            if (this.isCloseRequested) return;
            this.isCloseRequested = true;
            await Task.Delay(500);
            await this.Navigation.PopAsync();
        }

		/// <summary>
		/// Types are tested in order and the first match wins; base and switch sections start open,
		/// all others start collapsed, and a view model of any unlisted type adds no section.
		/// </summary>
		private void OnConfigurationViewAddRequested(object sender, ConfigurationViewAddRequestedEventArgs e)
        {
            var viewModel = e.ViewModel;
            if (viewModel is ManageDeviceConfigureKmBaseViewModel manageDeviceConfigureKmBaseViewModel)
            {
                this.AddConfigurationProfileView(
                    true,
                    Translator.GetString("ConfigurationTypeBaseConfiguration"),
                    new ManageDeviceConfigureKmBaseView {ViewModel = viewModel as ManageDeviceConfigureKmBaseViewModel});
                return;
            }

            if (viewModel is ManageDeviceConfigureKmLightViewModel manageDeviceConfigureKmLightViewModel)
            {
                this.AddConfigurationProfileView(
                    false,
                    Translator.GetString("ConfigurationTypeLightConfiguration"),
                    new ManageDeviceConfigureKmLightView { ViewModel = viewModel as ManageDeviceConfigureKmLightViewModel });
                return;
            }

            if (viewModel is ManageDeviceConfigureKmLightInterfaceViewModel manageDeviceConfigureKmLightInterfaceViewModel)
            {
                this.AddConfigurationProfileView(
                    false,
                    Translator.GetString("ConfigurationTypeLightInterfaceConfiguration"),
                    new ManageDeviceConfigureKmLightInterfaceView { ViewModel = viewModel as ManageDeviceConfigureKmLightInterfaceViewModel });
                return;
            }

            if (viewModel is ManageDeviceConfigureKmDaliLightInterfaceViewModel manageDeviceConfigureKmDaliLightInterfaceViewModel)
            {
                this.AddConfigurationProfileView(
                    false,
                    Translator.GetString("ConfigurationTypeDaliLightInterfaceConfiguration"),
                    new ManageDeviceConfigureKmDaliLightInterfaceView { ViewModel = viewModel as ManageDeviceConfigureKmDaliLightInterfaceViewModel });
                return;
            }

            if (viewModel is ManageDeviceConfigureKmSwitchViewModel manageDeviceConfigureKmSwitchViewModel)
            {
                this.AddConfigurationProfileView(
                    true,
                    Translator.GetString("ConfigurationTypeSwitchConfiguration"),
                    new ManageDeviceConfigureKmSwitchView {ViewModel = viewModel as ManageDeviceConfigureKmSwitchViewModel});
                return;
            }

            if (viewModel is ManageDeviceConfigureKmMotionSensorViewModel manageDeviceConfigureKmMotionSensorViewModel)
            {
                this.AddConfigurationProfileView(
                    false,
                    Translator.GetString("ConfigurationTypeMotionSensorConfiguration"),
                    new ManageDeviceConfigureKmMotionSensorView{ ViewModel = viewModel as ManageDeviceConfigureKmMotionSensorViewModel});
                return;
            }

            if (viewModel is ManageDeviceConfigureKmLuminanceSensorViewModel manageDeviceConfigureKmLuminanceSensorViewModel)
            {
                this.AddConfigurationProfileView(
                    false,
                    Translator.GetString("ConfigurationTypeLuminanceSensorConfiguration"),
                    new ManageDeviceConfigureKmLuminanceSensorView { ViewModel = viewModel as ManageDeviceConfigureKmLuminanceSensorViewModel });
            }
		}

        /// <summary>
        /// Appends one section wrapping the given view; every section gets the same click handler,
        /// so a click on any of them reaches the page view model.
        /// </summary>
        private void AddConfigurationProfileView(bool isOpen, string title, View view)
        {
            var itemView = new AccordionItemView
            {
                Text = title,
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.White,
                ActiveTextColor = Color.White,
                ButtonBackgroundColor = Color.DarkGray,
                ButtonActiveBackgroundColor = Color.DarkGray,
                TextPosition = TextPosition.Leading,
                RightImage = "ArrowRight",
                RotateImages = true,
                Border = new Thickness(0),
                ItemContent = view,
                IsOpen = isOpen
            };
            itemView.OnClick += this.AccordionItemView_OnClick;

            this.ConfigurationAccordionView.Children.Add(itemView);
        }

        private async void AccordionItemView_OnClick(object sender, AccordionItemClickEventArgs e)
        {
            // Reads the view model back from the content's binding context; if it does not
            // implement the interface, null is passed on.
            var viewModel = e.Item.ItemContent.BindingContext as IManageDeviceConfigureTypeViewModel;

            await this.ViewModel.LoadConfigurationViewModel(viewModel, false);
        }

        private void TbUndo_Clicked(object sender, EventArgs e)
        {
            // Toolbar taps run the view model's commands with a null parameter.
            this.ViewModel.UndoCommand.Execute(null);
        }

        private void TbCopy_Clicked(object sender, EventArgs e)
        {
            this.ViewModel.CopyCommand.Execute(null);
        }

        /// <summary>
        /// Pushes the copy page on top of this one with the supplied view model, leaving the
        /// configure page beneath it on the navigation stack.
        /// </summary>
        private async void OnShowCopyPageRequested(object sender, ManageDeviceConfigureCopyViewModel e)
        {
            var page = new ManageDeviceConfigureCopyPage {ViewModel = e};
            await this.Navigation.PushAsync(page);
        }

        private void TbApply_Clicked(object sender, EventArgs e)
        {
            // Apply is skipped once a close has been requested, including during the half-second
            // wait before the pop.
            if (!this.isCloseRequested) this.ViewModel.ApplyCommand.Execute(null);
        }
    }
}
