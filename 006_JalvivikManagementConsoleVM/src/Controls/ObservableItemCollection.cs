using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Jalvivik.ManagementConsole.VM.Controls
{
    /// <summary>
    /// ObservableCollection that also reports, through ItemChanged, a property change of any item
    /// it holds.
    /// </summary>
    public class ObservableItemCollection<T> : ObservableCollection<T> where T : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler ItemChanged;

        public ObservableItemCollection()
        {
        }

        public ObservableItemCollection(IEnumerable<T> items) : base(items)
        {
            foreach (T item in this)
            {
                item.PropertyChanged += Item_PropertyChanged;
            }
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (T item in e.OldItems)
                {
                    item.PropertyChanged -= Item_PropertyChanged;
                }
            }
            if (e.NewItems != null)
            {
                foreach (T item in e.NewItems)
                {
                    item.PropertyChanged += Item_PropertyChanged;
                }
            }
            base.OnCollectionChanged(e);
        }

        protected override void ClearItems()
        {
            foreach (T item in this)
            {
                item.PropertyChanged -= Item_PropertyChanged;
            }
            base.ClearItems();
        }

        private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            ItemChanged?.Invoke(sender, e);
        }
    }
}
