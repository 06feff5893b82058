// Stand-in for Syncfusion's DataSource (Syncfusion.DataSource.Portable): filters, sorts and groups a list's source into the rows it shows.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

namespace Syncfusion.DataSource
{
    public class DataSource : INotifyPropertyChanged
    {
        private object source;

        public DataSource()
        {
            GroupDescriptors.CollectionChanged += (s, e) => Refresh();
            SortDescriptors.CollectionChanged += (s, e) => Refresh();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public ObservableCollection<GroupDescriptor> GroupDescriptors { get; } = new ObservableCollection<GroupDescriptor>();

        public ObservableCollection<SortDescriptor> SortDescriptors { get; } = new ObservableCollection<SortDescriptor>();

        /// <summary>
        /// Takes effect on the next RefreshFilter, as in the real control.
        /// </summary>
        public Predicate<object> Filter { get; set; }

        public object Source
        {
            get => source;
            set
            {
                if (source is INotifyCollectionChanged oldSource)
                    oldSource.CollectionChanged -= Source_CollectionChanged;
                source = value;
                if (source is INotifyCollectionChanged newSource)
                    newSource.CollectionChanged += Source_CollectionChanged;
                Refresh();
            }
        }

        /// <summary>
        /// The rows in display order: each group's GroupResult followed by its records when grouped.
        /// </summary>
        public ReadOnlyCollection<object> DisplayItems { get; private set; } = new ReadOnlyCollection<object>(new object[0]);

        public ReadOnlyCollection<GroupResult> Groups { get; private set; } = new ReadOnlyCollection<GroupResult>(new GroupResult[0]);

        public void RefreshFilter() => Refresh();

        private void Source_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) => Refresh();

        private void Refresh()
        {
            var filter = Filter;
            var records = (source as IEnumerable)?.Cast<object>().Where(x => filter == null || filter(x)).ToList() ?? new List<object>();
            IOrderedEnumerable<object> sorted = null;
            foreach (var descriptor in SortDescriptors)
            {
                Func<object, object> key = x => PropertyValue(x, descriptor.PropertyName);
                var descending = descriptor.Direction == ListSortDirection.Descending;
                sorted = sorted == null
                    ? (descending ? records.OrderByDescending(key, Comparer<object>.Default) : records.OrderBy(key, Comparer<object>.Default))
                    : (descending ? sorted.ThenByDescending(key, Comparer<object>.Default) : sorted.ThenBy(key, Comparer<object>.Default));
            }
            records = sorted?.ToList() ?? records;

            // Only the first group descriptor is used and any later ones are ignored, whereas
            // Syncfusion's DataSource adds a nested group level for each descriptor.
            var groupProperty = GroupDescriptors.FirstOrDefault()?.PropertyName;
            var groups = groupProperty == null
                ? new List<GroupResult>()
                : records.GroupBy(x => PropertyValue(x, groupProperty))
                    .OrderBy(x => x.Key, Comparer<object>.Default)
                    .Select(x => new GroupResult(x.Key, x.ToList()))
                    .ToList();
            Groups = groups.AsReadOnly();
            DisplayItems = (groupProperty == null ? records : groups.SelectMany(x => x.Items.Prepend(x)).ToList()).AsReadOnly();
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisplayItems)));
        }

        private static object PropertyValue(object item, string propertyName) =>
            item?.GetType().GetProperty(propertyName)?.GetValue(item);
    }

    public class GroupDescriptor
    {
        public string PropertyName { get; set; }
    }

    public class SortDescriptor
    {
        public string PropertyName { get; set; }

        public ListSortDirection Direction { get; set; }
    }

    /// <summary>
    /// One group of records; the BindingContext of a group header ({Binding Key}).
    /// </summary>
    public class GroupResult
    {
        public GroupResult(object key, IList<object> items)
        {
            Key = key;
            Items = items;
        }

        public object Key { get; }

        public IList<object> Items { get; }
    }
}

namespace Syncfusion.DataSource.Extensions
{
    /// <summary>
    /// The app imports this namespace and uses nothing from it.
    /// </summary>
    public static class DataSourceStandInExtensions
    {
    }
}
