using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading;

namespace SQLBackupMaster.Common.Utility
{
    /// <summary>
    /// An ObservableCollection that may be changed from any thread: its change events are raised on
    /// the thread that created it (the WPF dispatcher when made there), so bindings stay on the
    /// interface thread.
    /// </summary>
    public class AsyncObservableCollection<T> : ObservableCollection<T>
    {
        private readonly SynchronizationContext context = SynchronizationContext.Current;

        /// <summary>
        /// Inserts the item before the first item that the comparer puts after it, so a list kept in
        /// that order stays in it.
        /// </summary>
        public void InsertInOrder(T item, IComparer<T> comparer)
        {
            var index = 0;
            while (index < Count && comparer.Compare(this[index], item) <= 0)
            {
                index++;
            }
            Insert(index, item);
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            RaiseOnContext(() => base.OnCollectionChanged(e));
        }

        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            RaiseOnContext(() => base.OnPropertyChanged(e));
        }

        private void RaiseOnContext(System.Action raise)
        {
            if (context == null || SynchronizationContext.Current == context)
            {
                raise();
            }
            else
            {
                context.Send(state => raise(), null);
            }
        }
    }
}
