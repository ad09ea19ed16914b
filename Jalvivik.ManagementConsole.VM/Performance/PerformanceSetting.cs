/*
 * Holds one named on/off setting with a display name and an optional category, for binding in the
 * performance views. Every property setter raises its change event, even when the new value equals
 * the old one.
 */
using Jalvivik.ObjectModule.Tuneup;
using Jalvivik.ManagementConsole.VM.Home;
using Jalvivik.ManagementConsole.VM.Controls;

namespace Jalvivik.ManagementConsole.VM.Performance
{
    /// <summary>
    /// An entry in the performanceFeature's list
    /// </summary>
    public class PerformanceSetting : BaseModel
    {
        #region "Properties"
        /// <summary>
        /// Setting's unique nname
        /// </summary>
        string _itemName = null;
        public string Name
        {
            get
            {
                return _itemName;
            }
            set
            {
                _itemName = value;
                NotifyPropertyChanged(nameof(Name));
            }
        }

        /// <summary>
        /// Setting's display name
        /// </summary>
        string _itemDispalyName = null;
        /// <summary>
        /// Reads and writes _groupName, which comes from the constructor's groupName argument.
        /// </summary>
        public string Category
        {
            get
            {
                return _groupName;
            }
            set
            {
                _groupName = value;
                NotifyPropertyChanged(nameof(Category));
            }
        }


        /// <summary>
        /// Setting's display name
        /// </summary>
        string _groupName = null;
        /// <summary>
        /// Reads and writes _itemDispalyName, which comes from the constructor's itemDispalyName
        /// argument.
        /// </summary>
        public string DisplayName
        {
            get
            {
                return _itemDispalyName;
            }
            set
            {
                _itemDispalyName = value;
                NotifyPropertyChanged(nameof(DisplayName));
            }
        }


        /// <summary>
        /// Seeting's status (on/off)
        /// </summary>
        bool _isEnabled = false;
        public bool Value
        {
            get
            {
                return _isEnabled;
            }
            set
            {
                _isEnabled = value;
                NotifyPropertyChanged(nameof(Value));
            }
        }

        #endregion

        /// <summary>
        /// Assigns the backing fields directly, so no change events fire during construction.
        /// groupName defaults to null, which leaves Category null.
        /// </summary>
        public PerformanceSetting(string itemName, string itemDispalyName, string groupName = null)
        {
            _itemName = itemName;
            _itemDispalyName = itemDispalyName;
            _groupName = groupName;
        }
    }
}
