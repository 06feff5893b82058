/*
 * Code-behind for a Syncfusion list of control groups that hands page lifecycle events,
 * pull-to-refresh, left swipes and row taps to the ControlGroupViewModel held in BindingContext. A
 * left swipe opens an action sheet, and the translated label the user picks is matched back to an
 * identify or favorite command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Syrivan.Smart.Localization;
using Syrivan.Smart.ViewModels;
using Syncfusion.ListView.XForms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ItemTappedEventArgs = Syncfusion.ListView.XForms.ItemTappedEventArgs;
using SwipeEndedEventArgs = Syncfusion.ListView.XForms.SwipeEndedEventArgs;
using SwipeDirection = Syncfusion.ListView.XForms.SwipeDirection;

namespace Syrivan.Smart.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ControlGroupPage : ContentPage
    {
        public ControlGroupViewModel ViewModel
        {
            // Yields null when BindingContext is unset or of another type, and every handler below
            // would then throw, so a ControlGroupViewModel must be assigned before the page
            // appears.
            get { return BindingContext as ControlGroupViewModel; }
        }

        public ControlGroupPage()
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            ViewModel.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            ViewModel.OnDisappearing();
            base.OnDisappearing();
        }

        private async void PullToRefresh_Refreshing(object sender, EventArgs e)
        {
            PullToRefresh.IsRefreshing = true;
            ViewModel.RefreshCommand.Execute(null);
            // The spinner is cleared after a fixed two-second wait, not when the refresh ends,
            // because ICommand.Execute returns void and gives nothing to await.
            await System.Threading.Tasks.Task.Delay(2000);
            PullToRefresh.IsRefreshing = false;
        }

        private async void GroupListView_SwipeEnded(object sender, SwipeEndedEventArgs e)
        {
            // Resetting the offset snaps the swiped row back closed.
            e.SwipeOffset = 0;
            if(e.SwipeDirection == SwipeDirection.Left)
            {
                var group = e.ItemData as ControlGroupItemViewModel;
                // The flag decides which of the two favorite labels is shown, so only one favorite
                // action is offered.
                var isFavorite = group.DbModel.IsFavorite;
                var action = await this.DisplayActionSheet(Translator.GetString("ActionTitleGroupAction"),
                        Translator.GetString("ButtonCancel"),
                        null,
                        new List<string>
                        {
                            Translator.GetString("ButtonIdentify"),
                            isFavorite ? Translator.GetString("ButtonRemoveFromFavorite") : Translator.GetString("ButtonAddToFavorite"),
                        }.Where(x => x != null).ToArray());

                // Cancel or dismissing the sheet matches no label, so no command runs.
                if (action == Translator.GetString("ButtonIdentify"))
                {
                    ViewModel.IdentifyCommand.Execute(group);
                }
                else if (action == Translator.GetString("ButtonRemoveFromFavorite"))
                {
                    ViewModel.RemoveFromFavoriteCommand.Execute(group);
                }
                else if (action == Translator.GetString("ButtonAddToFavorite"))
                {
                    ViewModel.AddToFavoriteCommand.Execute(group);
                }
            }
        }

        private void GroupListView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            // Only record rows run their ControlCommand; headers and other item types are ignored.
            if (e.ItemType == ItemType.Record)
            {
                (e.ItemData as ControlGroupItemViewModel).ControlCommand.Execute(null);
            }
        }
    }
}
