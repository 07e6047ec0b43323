/*
 * Adds many items to an observable collection while raising its change events once for the whole
 * batch rather than once per item.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// An ObservableCollection that adds many items with a single Reset notification.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    public class BulkInsertObservableCollection<T> : ObservableCollection<T>
    {
        public void AddRange(IEnumerable<T> items)
        {
            // Writing to the inner Items list skips the base Add and its per-item events. The
            // Count, indexer and Reset events below then report the whole batch at once, and bound
            // views re-read the collection.
            foreach (T item in items)
                Items.Add(item);
            OnPropertyChanged(new PropertyChangedEventArgs("Count"));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
