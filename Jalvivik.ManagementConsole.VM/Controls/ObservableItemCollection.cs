using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Jalvivik.ManagementConsole.VM.Controls
{
    /// <summary>
    /// An observable collection that also tells when a property of one of its items changes
    /// (ItemChanged, with the item as sender), so a page can react to a check box in a row. Items
    /// that do not notify are held like in any observable collection.
    /// </summary>
    public class ObservableItemCollection<T> : ObservableCollection<T>
    {
        public event PropertyChangedEventHandler ItemChanged;

        public ObservableItemCollection()
        {
        }

        /// <summary>
        /// base(items) copies the items without raising CollectionChanged, so the first items have
        /// to be hooked here.
        /// </summary>
        public ObservableItemCollection(IEnumerable<T> items) : base(items)
        {
            foreach (T item in this)
            {
                _hook(item);
            }
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            // Old items are unhooked before new ones are hooked. A Move lists the same item in
            // both, so it stays hooked exactly once.
            if (e.OldItems != null)
            {
                foreach (T item in e.OldItems)
                {
                    _unhook(item);
                }
            }
            if (e.NewItems != null)
            {
                foreach (T item in e.NewItems)
                {
                    _hook(item);
                }
            }
            base.OnCollectionChanged(e);
        }

        /// <summary>
        /// A Reset carries no OldItems, so the items are unhooked here before the base clears them.
        /// Otherwise cleared items would keep raising ItemChanged.
        /// </summary>
        protected override void ClearItems()
        {
            foreach (T item in this)
            {
                _unhook(item);
            }
            base.ClearItems();
        }

        private void _hook(T item)
        {
            INotifyPropertyChanged notifier = item as INotifyPropertyChanged;
            if (notifier != null)
            {
                notifier.PropertyChanged += _onItemPropertyChanged;
            }
        }

        private void _unhook(T item)
        {
            INotifyPropertyChanged notifier = item as INotifyPropertyChanged;
            if (notifier != null)
            {
                notifier.PropertyChanged -= _onItemPropertyChanged;
            }
        }

        private void _onItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The sender is the item, not this collection.
            ItemChanged?.Invoke(sender, e);
        }
    }
}
