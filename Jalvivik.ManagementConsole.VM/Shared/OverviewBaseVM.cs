/*
 * Base view model for device overview pages, always opened in View mode, holding the device name,
 * profile image, protection flag and report lines for binding. The constructor creates a
 * DevicesDataAccess and an empty ReportInfoLines list, so derived pages can use both at once.
 */
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ManagementConsole.VM.Home;
using System.Collections.Generic;


namespace Jalvivik.ManagementConsole.VM.Shared
{
    public class OverviewBaseVM : BaseVM
    {
        private DevicesDataAccess _da;
        private List<ReportInfoLine> _reportInfoLines;
        private string _lblDeviceName_Text;
        private string _imgProfileImage_Source;
        private bool _chkProtected_IsChecked;

        public OverviewBaseVM(BaseVM parent)
             : base(parent, ViewMode.View)
        {
            DA = new DevicesDataAccess();
            ReportInfoLines = new List<ReportInfoLine>();
        }

        public string LblDeviceName_Text
        {
            get
            {
                return _lblDeviceName_Text;
            }
            set
            {
                // Notifies on every set, even when the value is unchanged.
                _lblDeviceName_Text = value;
                NotifyPropertyChanged("LblDeviceName_Text");
            }
        }

        public string ImgProfileImage_Source
        {
            get
            {
                return _imgProfileImage_Source;
            }
            set
            {
                _imgProfileImage_Source = value;
                NotifyPropertyChanged("ImgProfileImage_Source");
            }
        }

        public List<ReportInfoLine> ReportInfoLines
        {
            get
            {
                return _reportInfoLines;
            }
            set
            {
                // Replacing the list notifies, but adding to the existing List does not.
                _reportInfoLines = value;
                NotifyPropertyChanged("ReportInfoLines");
            }
        }

        public bool ChkProtected_IsChecked
        {
            get
            {
                return _chkProtected_IsChecked;
            }
            set
            {
                _chkProtected_IsChecked = value;
                NotifyPropertyChanged("ChkProtected_IsChecked");
            }
        }

        /// <summary>
        /// The setter raises no change notification, so swapping the data access object refreshes
        /// no bindings.
        /// </summary>
        public DevicesDataAccess DA
        {
            get
            {
                return _da;
            }
            set
            {
                _da = value;
            }
        }
    }
}
