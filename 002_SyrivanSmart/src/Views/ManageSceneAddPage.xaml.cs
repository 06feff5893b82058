/*
 * Lets the user add either a scene or a schedule, with a switch choosing which set of controls is
 * shown. The constructor starts in scene mode, and SelectSceneSchedule flips visibility between
 * scene and schedule controls whenever the switch changes. While the page is visible, gestures on
 * the main page are turned off, and they are turned back on when it disappears. Tapping the icon
 * opens an icon picker popup and stores the chosen icon on the view model, allowing one picker at
 * a time.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Rg.Plugins.Popup.Extensions;
using Syrivan.Smart.Helpers;
using Syrivan.Smart.Common;

namespace Syrivan.Smart.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ManageSceneAddPage : ContentPage
    {
        /// <summary>
        /// Yields null when the binding context is not a ManageSceneAddViewModel.
        /// </summary>
        public ViewModels.ManageSceneAddViewModel ViewModel => BindingContext as ViewModels.ManageSceneAddViewModel;

        /// <summary>
        /// Shared by all icon taps: entered before the popup opens and left after its result
        /// arrives.
        /// </summary>
        SingleTapEnforcer iconSingleTap = new SingleTapEnforcer();

        public ManageSceneAddPage()
        {
            InitializeComponent();

            // Matches the switch-on branch of SelectSceneSchedule, so scene controls show first.
            SceneScheduleSwitch.IsToggled = true;
            SceneNumberLayout.IsVisible = true;
            AddSceneButton.IsVisible = true;

            ScheduleNumberLayout.IsVisible = false;
            AddScheduleButton.IsVisible = false;

            ScheduleDateTimeLayout.IsVisible = false;
            ScheduleDatePicker.Date = DateTime.Now;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Turned off only while this page is shown; OnDisappearing restores it.
            App.GetMainPage().IsGestureEnabled = false;
        }

        protected override void OnDisappearing()
        {
            App.GetMainPage().IsGestureEnabled = true;

            base.OnDisappearing();
        }

        void OnCloseRequested(object sender, EventArgs e)
        {
            Navigation.PopAsync();
        }

        async void OnIconTapped(object sender, EventArgs e)
        {
            // A tap made while a picker is still pending returns without opening another.
            if (!iconSingleTap.TryEnter())
            {
                return;
            }

            var iconPicker = new IconPickerPopupPage() { IconType = IconType.Place };
            await Navigation.PushPopupAsync(iconPicker);

            try
            {
                // If the picker's Task throws, the icon keeps its previous value.
                ViewModel.Icon = await iconPicker.Task;
            }
            catch
            {
                // 사용자가 명시적으로 선택하지 않으면 결과가 없다.
            }

            // Reached after a result or a caught exception, so later taps open the picker again.
            iconSingleTap.Leave();
        }

        void SelectSceneSchedule(object sender, ToggledEventArgs e)
        {
            // Switch on shows scene controls; off shows schedule number, button and date/time
            // instead.
            if (SceneScheduleSwitch.IsToggled)
            {
                SceneNumberLayout.IsVisible = true;
                AddSceneButton.IsVisible = true;

                ScheduleNumberLayout.IsVisible = false;
                AddScheduleButton.IsVisible = false;

                ScheduleDateTimeLayout.IsVisible = false;
            }

            if (!SceneScheduleSwitch.IsToggled)
            {
                SceneNumberLayout.IsVisible = false;
                AddSceneButton.IsVisible = false;

                ScheduleNumberLayout.IsVisible = true;
                AddScheduleButton.IsVisible = true;

                ScheduleDateTimeLayout.IsVisible = true;
            }
        }
    }
}
