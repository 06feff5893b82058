/*
 * Keeps a help search in step with the typed keyword. Every assignment to SearchKeyword starts a
 * search through HelpService, and the response becomes list items whose links join a base address
 * and a webui path. Results are published by replacing the whole collection, which keeps the found
 * and not-found flags current, since only the SearchResults setter re-raises them. A counter ties
 * each response to the search that issued it.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.AppCenter.Crashes;
using Xamarin.Essentials;
using Xamarin.Forms;
using Syrivan.Smart.Common;
using Syrivan.Smart.Services;

namespace Syrivan.Smart.ViewModels
{
    /// <summary>
    /// Searches the help knowledge base for the typed keyword and lists the articles found.
    /// </summary>
    public class HelpSearchViewModel : ViewModelBase
    {
        /// <summary>
        /// Incremented by each Search, and a search applies its outcome only while its own number
        /// is still the latest; e.g. typing a then ab gives 1 and 2, so a late answer for 1 is
        /// discarded.
        /// </summary>
        private int searchNumber;

        private string searchKeyword;
        public string SearchKeyword
        {
            get => searchKeyword;
            set
            {
                SetProperty(ref searchKeyword, value);
                // Search runs on every set, even when the value did not change.
                Search();
            }
        }

        private ObservableCollection<HelpSearchListItemViewModel> searchResults = new ObservableCollection<HelpSearchListItemViewModel>();
        public ObservableCollection<HelpSearchListItemViewModel> SearchResults
        {
            get => searchResults;
            set
            {
                SetProperty(ref searchResults, value);
                OnPropertyChanged(nameof(IsResultFound));
                OnPropertyChanged(nameof(IsResultNotFound));
            }
        }

        /// <summary>
        /// A keyword of spaces only counts as empty, so no request is sent for it.
        /// </summary>
        public bool IsSearchKeywordEmpty => string.IsNullOrWhiteSpace(SearchKeyword);

        public bool IsResultFound => !IsSearchKeywordEmpty && SearchResults.Count > 0;

        public bool IsResultNotFound => !IsSearchKeywordEmpty && SearchResults.Count == 0;

        /// <summary>
        /// Opens the tapped article in the browser.
        /// </summary>
        public Command<HelpSearchListItemViewModel> TapCommand => new Command<HelpSearchListItemViewModel>(async item =>
        {
            if (item?.Url != null)
            {
                await Launcher.OpenAsync(new Uri(item.Url));
            }
        });

        /// <summary>
        /// An empty keyword clears the results without asking the server; a result that arrives
        /// after a newer keyword was typed is dropped.
        /// </summary>
        private async void Search()
        {
            var number = ++searchNumber;
            OnPropertyChanged(nameof(IsSearchKeywordEmpty));
            if (IsSearchKeywordEmpty)
            {
                SearchResults = new ObservableCollection<HelpSearchListItemViewModel>();
                return;
            }

            try
            {
                var response = await HelpService.SearchAsync(SearchKeyword);
                if (number == searchNumber)
                {
                    // The item's own base link is preferred over the response-level one, and the
                    // webui path is appended to it.
                    SearchResults = new ObservableCollection<HelpSearchListItemViewModel>(response.results.Select(result => new HelpSearchListItemViewModel
                    {
                        Source = result.type,
                        Title = result.title,
                        Url = (result._links?.@base ?? response._links?.@base) + result._links?.webui,
                    }));
                }
            }
            catch (Exception ex)
            {
                // Failures are only reported to App Center; if this search is still current, the
                // list is emptied so the not-found state shows.
                Crashes.TrackError(ex);
                if (number == searchNumber)
                {
                    SearchResults = new ObservableCollection<HelpSearchListItemViewModel>();
                }
            }
        }
    }

    public class HelpSearchListItemViewModel : ViewModelBase
    {
        public string Source { get; set; }

        public string Title { get; set; }

        public string Url { get; set; }
    }
}
