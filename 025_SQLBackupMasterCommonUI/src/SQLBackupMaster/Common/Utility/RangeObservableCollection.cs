using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace SQLBackupMaster.Common.Utility
{
    /// <summary>
    /// An ObservableCollection that takes many items at once and tells its bindings once (as a
    /// reset) instead of once an item.
    /// </summary>
    public class RangeObservableCollection<T> : ObservableCollection<T>
    {
        /// <summary>
        /// Adds the items at the end; with clear, they replace the items there were.
        /// </summary>
        public void AddRange(IEnumerable<T> items, bool clear)
        {
            if (clear)
                Items.Clear();
            foreach (var item in items)
                Items.Add(item);
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
