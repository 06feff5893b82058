// Stand-in for Syncfusion's SfListView (Syncfusion.SfListView.XForms): keeps the list's data view and selection, draws no rows, and plays the user's row gestures.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Syncfusion.DataSource;
using Xamarin.Forms;

namespace Syncfusion.ListView.XForms
{
    public class SfListView : View
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(object), typeof(SfListView), null,
            propertyChanged: (bindable, oldValue, newValue) => ((SfListView)bindable).DataSource.Source = newValue);

        private DataSource.DataSource dataSource = new DataSource.DataSource();

        public SfListView()
        {
            ItemGenerator = new ItemGenerator(this);
            LayoutManager = new LayoutBase(this);
        }

        public event EventHandler<ItemTappedEventArgs> ItemTapped;

        public event EventHandler<ItemHoldingEventArgs> ItemHolding;

        public event EventHandler<SwipeEndedEventArgs> SwipeEnded;

        public event EventHandler<ItemSelectionChangingEventArgs> SelectionChanging;

        public object ItemsSource
        {
            get => GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public DataTemplate ItemTemplate { get; set; }

        public DataTemplate GroupHeaderTemplate { get; set; }

        public DataTemplate RightSwipeTemplate { get; set; }

        /// <summary>
        /// The filtered, sorted and grouped view of ItemsSource; its DisplayItems are the rows.
        /// </summary>
        public DataSource.DataSource DataSource
        {
            get => dataSource;
            set
            {
                dataSource = value;
                dataSource.Source = ItemsSource;
            }
        }

        public AutoFitMode AutoFitMode { get; set; }

        public SelectionMode SelectionMode { get; set; }

        public TouchGesture SelectionGesture { get; set; }

        public bool AllowSwiping { get; set; }

        public double SwipeThreshold { get; set; }

        public ObservableCollection<object> SelectedItems { get; } = new ObservableCollection<object>();

        public ItemGenerator ItemGenerator { get; set; }

        public LayoutBase LayoutManager { get; }

        internal Control.VisualContainer VisualContainer { get; } = new Control.VisualContainer();

        /// <summary>
        /// Plays a user's tap on the row of item (a GroupResult for a group header): ItemTapped, then
        /// the selection change where taps select.
        /// </summary>
        public void PlayTap(object item)
        {
            ItemTapped?.Invoke(this, new ItemTappedEventArgs(item, RowType(item)));
            PlaySelection(TouchGesture.Tap, item);
        }

        /// <summary>
        /// Plays a user holding the row of item: ItemHolding, then the selection change where holding selects.
        /// </summary>
        public void PlayHold(object item)
        {
            ItemHolding?.Invoke(this, new ItemHoldingEventArgs(item, RowType(item)));
            PlaySelection(TouchGesture.Hold, item);
        }

        /// <summary>
        /// Plays a user swiping the row of item past the threshold and letting go.
        /// </summary>
        public void PlaySwipe(object item, SwipeDirection direction)
        {
            if (AllowSwiping)
                SwipeEnded?.Invoke(this, new SwipeEndedEventArgs(item, direction));
        }

        private static ItemType RowType(object item) => item is GroupResult ? ItemType.GroupHeader : ItemType.Record;

        /// <summary>
        /// A user's gesture toggles the record in SelectedItems after SelectionChanging; code that
        /// changes SelectedItems itself raises nothing.
        /// </summary>
        private void PlaySelection(TouchGesture gesture, object item)
        {
            if (gesture != SelectionGesture || SelectionMode == SelectionMode.None || item is GroupResult)
                return;
            var wasSelected = SelectedItems.Contains(item);
            var toggled = new List<object> { item };
            SelectionChanging?.Invoke(this, new ItemSelectionChangingEventArgs(wasSelected ? new List<object>() : toggled, wasSelected ? toggled : new List<object>()));
            if (wasSelected)
                SelectedItems.Remove(item);
            else
                SelectedItems.Add(item);
        }
    }

    public enum ItemType
    {
        GroupHeader,
        Record,
    }

    public enum SwipeDirection
    {
        Left,
        Right,
    }

    public enum SelectionMode
    {
        None,
        Multiple,
    }

    public enum TouchGesture
    {
        Tap,
        Hold,
    }

    public enum AutoFitMode
    {
        Height,
    }

    public class ItemTappedEventArgs : EventArgs
    {
        internal ItemTappedEventArgs(object itemData, ItemType itemType)
        {
            ItemData = itemData;
            ItemType = itemType;
        }

        public object ItemData { get; }

        public ItemType ItemType { get; }
    }

    public class ItemHoldingEventArgs : EventArgs
    {
        internal ItemHoldingEventArgs(object itemData, ItemType itemType)
        {
            ItemData = itemData;
            ItemType = itemType;
        }

        public object ItemData { get; }

        public ItemType ItemType { get; }
    }

    public class SwipeEndedEventArgs : EventArgs
    {
        internal SwipeEndedEventArgs(object itemData, SwipeDirection swipeDirection)
        {
            ItemData = itemData;
            SwipeDirection = swipeDirection;
        }

        public object ItemData { get; }

        public SwipeDirection SwipeDirection { get; }

        public double SwipeOffset { get; set; }
    }

    public class ItemSelectionChangingEventArgs : EventArgs
    {
        internal ItemSelectionChangingEventArgs(IList<object> addedItems, IList<object> removedItems)
        {
            AddedItems = addedItems;
            RemovedItems = removedItems;
        }

        public IList<object> AddedItems { get; }

        public IList<object> RemovedItems { get; }
    }

    /// <summary>
    /// Makes the row views; the stand-in draws no rows, so it is never asked for one.
    /// </summary>
    public class ItemGenerator
    {
        public ItemGenerator(SfListView listView)
        {
        }

        protected virtual ListViewItem OnCreateListViewItem(int itemIndex, ItemType type, object data = null) => new ListViewItem();
    }

    public class ListViewItem : Grid
    {
    }

    public class LayoutBase
    {
        private readonly SfListView listView;

        internal LayoutBase(SfListView listView)
        {
            this.listView = listView;
        }

        /// <summary>
        /// Scrolls the row to the top: the visual container's ScrollLineIndex becomes rowIndex.
        /// </summary>
        public void ScrollToRowIndex(int rowIndex, bool animate = false)
        {
            listView.VisualContainer.ScrollRows.ScrollLineIndex = rowIndex;
        }
    }
}

namespace Syncfusion.ListView.XForms.Control
{
    public class VisualContainer
    {
        public ScrollAxisBase ScrollRows { get; } = new ScrollAxisBase();
    }

    public class ScrollAxisBase
    {
        public int ScrollLineIndex { get; set; }
    }
}

namespace Syncfusion.ListView.XForms.Control.Helpers
{
    public static class SfListViewHelper
    {
        public static VisualContainer GetVisualContainer(this SfListView listView) => listView.VisualContainer;
    }
}
