/*
 * Hosts a list of favorite items and passes its lifecycle and gesture events on to the view model
 * taken from BindingContext. Appearing and disappearing are relayed to that view model, and
 * pull-to-refresh runs its refresh command. A left swipe opens an action sheet to identify or
 * remove the item, and tapping a record runs that item's control command.
 */
using Syrivan.Smart.ViewModels;
using System;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Syrivan.Smart.Localization;

namespace Syrivan.Smart.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ControlFavoritePage : ContentPage
    {
        /// <summary>
        /// Null whenever BindingContext is not a ControlFavoriteViewModel, so the context must be
        /// set before the page appears.
        /// </summary>
        public ControlFavoriteViewModel ViewModel => BindingContext as ControlFavoriteViewModel;
        public ControlFavoritePage()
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
            // ICommand.Execute does not wait for the refresh to finish, so the spinner is cleared
            // after a fixed two seconds.
            await Task.Delay(2000);
            PullToRefresh.IsRefreshing = false;
        }
        private async void FavoriteListView_SwipeEnded(object sender, Syncfusion.ListView.XForms.SwipeEndedEventArgs e)
        {
            // Setting the offset to zero snaps the swiped row back before the action sheet opens.
            e.SwipeOffset = 0;
            if (e.SwipeDirection == Syncfusion.ListView.XForms.SwipeDirection.Left)
            {
                var favorite = e.ItemData as ControlFavoriteItemViewModel;
                var answer = await DisplayActionSheet(Translator.GetString("ActionTitleFavoriteAction"),
                    Translator.GetString("ButtonCancel"),
                    null,
                    new List<string>
                    {
                        Translator.GetString("ButtonIdentify"),
                        Translator.GetString("ButtonRemoveFromFavorite"),
                    }
                    .Where(x => x != null)
                    .ToArray());
                // The choice is matched against the translated labels, so Cancel or dismissing the
                // sheet matches neither and does nothing.
                if (answer == Translator.GetString("ButtonIdentify"))
                {
                    ViewModel.IdentifyCommand.Execute(favorite);
                }
                else if (answer == Translator.GetString("ButtonRemoveFromFavorite"))
                {
                    ViewModel.RemoveFromFavoriteCommand.Execute(favorite);
                }
            }
        }
        private void FavoriteListView_ItemTapped(object sender, Syncfusion.ListView.XForms.ItemTappedEventArgs e)
        {
            // Only record rows are handled; taps on any other item type are ignored.
            if (e.ItemType == Syncfusion.ListView.XForms.ItemType.Record)
            {
                var favorite = e.ItemData as ControlFavoriteItemViewModel;
                favorite.ControlCommand.Execute(null);
            }
        }
    }
}
