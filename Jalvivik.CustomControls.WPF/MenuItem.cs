/*
 * Holds one selectable menu entry for data binding: IsSelected raises PropertyChanged only when
 * its value actually changes, while Item and ShowLandingPage are plain auto-properties whose
 * changes are not announced.
 */
using System.ComponentModel;
using System.Windows.Input;

namespace Jalvivik.CustomControls.WPF
{
    internal class MenuItem : INotifyPropertyChanged
    {
        private bool _isSelected;

        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }
            set
            {
                // Skipping equal values keeps bindings from reacting to no-op assignments.
                if (value != _isSelected)
                {
                    _isSelected = value;

                    NotifyPropertyChanged("IsSelected");
                }
            }
        }

        public object Item { get; set; }

        public ICommand ShowLandingPage { get; set; }

        protected void NotifyPropertyChanged(string propertyName = "")
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
