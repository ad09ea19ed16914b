/*
 * Holds one device's ID, name, protection flag and image source for display; of these, only
 * imgProfileImage_Source raises PropertyChanged when it is set.
 */
using System;
using System.ComponentModel;
namespace Jalvivik.ManagementConsole.VM.Security
{
    public class DeviceAVModel : INotifyPropertyChanged
    {
        public string ID { get; set; }

        private string _imgProfileImage_Source;
        public string imgProfileImage_Source
        {
            get { return _imgProfileImage_Source; }
            set
            {
                // Assigning the current string again stores nothing and raises no event.
                if (value != _imgProfileImage_Source)
                {
                    _imgProfileImage_Source = value;
                    NotifyPropertyChanged("imgProfileImage_Source");
                }
            }
        }

        public string lblDeviceName_Text { get; set; }
        public Boolean chkProtected_IsChecked { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void NotifyPropertyChanged(string propertyName = "")
        {
            // The event is null when no handler is attached, so the check keeps the call from
            // throwing.
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

    }
}
