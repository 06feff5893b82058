using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Syrivan.Smart.Common
{
    public class VerboseObservableCollection<T> : ObservableCollection<T>
    {
        public VerboseObservableCollection()
        {
        }

        public VerboseObservableCollection(IEnumerable<T> collection) : base(collection)
        {
        }

        /// <summary>
        /// Makes bound lists read (and sort) the items again after they were changed in place.
        /// </summary>
        public void ForceRefresh()
        {
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
