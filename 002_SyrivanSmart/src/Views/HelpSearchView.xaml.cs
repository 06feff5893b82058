/*
 * Code-behind for a help search view: tapped list rows go to the view model's tap command, and
 * tapping the placeholder focuses the search entry.
 */
using Syrivan.Smart.ViewModels;
using Syncfusion.ListView.XForms;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Syrivan.Smart.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HelpSearchView : ContentView
    {
        #region Constructor

        public HelpSearchView()
        {
            InitializeComponent();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Null until the BindingContext is a HelpSearchViewModel.
        /// </summary>
        public HelpSearchViewModel ViewModel => BindingContext as HelpSearchViewModel;

        #endregion

        #region XAML Event Handlers

        private void ListView_ItemTapped(object sender, Syncfusion.ListView.XForms.ItemTappedEventArgs e)
        {
            // Only data rows reach the command; other item kinds are ignored.
            if (e.ItemType != ItemType.Record)
                return;
            // The `as` cast passes null if the row's data is not a HelpSearchListItemViewModel.
            ViewModel.TapCommand.Execute(e.ItemData as HelpSearchListItemViewModel);
        }

        private void PlaceholderTapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            SearchKeywordEntry.Focus();
        }

        #endregion
    }
}
