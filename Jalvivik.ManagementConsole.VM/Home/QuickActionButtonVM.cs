/*
 * Holds the display data and dashboard item for one quick-action button slot, and IsEditing is its
 * only property that raises a change notification, which it does only when the value actually
 * changes.
 */
using Jalvivik.ObjectModule.Dashboards;

namespace Jalvivik.ManagementConsole.VM.Home
{
    public class QuickActionButtonVM : ManagementConsole.VM.BaseModel
    {
        #region Members
        bool _isEditing = false;
        #endregion

        #region Properties
        public bool IsEmpty { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public DashboardItem Item { get; set; }
        
        public bool IsEditing
        {
            get
            {
                return _isEditing;
            }

            set
            {
                if (value != _isEditing)
                {
                    _isEditing = value;
                    NotifyPropertyChanged("IsEditing");
                }
            }
        }


        #endregion
    }
}
