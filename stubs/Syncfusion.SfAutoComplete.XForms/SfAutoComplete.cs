// Stand-in for Syncfusion.SfAutoComplete.XForms: the token picker the list pages filter by group with.
using System.Collections;
using System.Collections.ObjectModel;
using System.Linq;
using Xamarin.Forms;

namespace Syncfusion.SfAutoComplete.XForms
{
    public class SfAutoComplete : View
    {
        public static readonly BindableProperty DataSourceProperty =
            BindableProperty.Create(nameof(DataSource), typeof(IEnumerable), typeof(SfAutoComplete));

        public static readonly BindableProperty SelectedItemProperty =
            BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(SfAutoComplete), null, BindingMode.TwoWay);

        public IEnumerable DataSource
        {
            get => (IEnumerable)GetValue(DataSourceProperty);
            set => SetValue(DataSourceProperty, value);
        }

        /// <summary>
        /// In token mode, the collection of the selected items; a new collection on every change.
        /// </summary>
        public object SelectedItem
        {
            get => GetValue(SelectedItemProperty);
            set => SetValue(SelectedItemProperty, value);
        }

        public string DisplayMemberPath { get; set; }

        public string Watermark { get; set; }

        public string NoResultsFoundText { get; set; }

        public bool ShowClearButton { get; set; }

        public bool IsSelectedItemsVisibleInDropDown { get; set; }

        public bool IgnoreDiacritic { get; set; }

        public double DropDownItemHeight { get; set; }

        public AutoCompleteMode AutoCompleteMode { get; set; }

        public SuggestionMode SuggestionMode { get; set; }

        public MultiSelectMode MultiSelectMode { get; set; }

        public TokensWrapMode TokensWrapMode { get; set; }

        /// <summary>
        /// Plays the user's choice from the drop-down, as the phone does: in token mode the chosen items
        /// become the tokens, handed over as a new collection; otherwise the first one is selected.
        /// </summary>
        public void Select(params object[] items)
        {
            if (MultiSelectMode == MultiSelectMode.Token)
            {
                SelectedItem = new ObservableCollection<object>(items);
            }
            else
            {
                SelectedItem = items.FirstOrDefault();
            }
        }
    }

    public enum AutoCompleteMode
    {
        Suggest,
        SuggestAppend
    }

    public enum SuggestionMode
    {
        Contains
    }

    public enum MultiSelectMode
    {
        None,
        Token
    }

    public enum TokensWrapMode
    {
        Wrap
    }
}
