/*
 * Lets the user snooze the AntiVirus and AVC features for a chosen number of minutes, and sets
 * whether scans pause during a snooze. PrepareToShow reads the scanner policy to decide whether to
 * show the settings or the error panel, and to load the pause-scans checkbox. SnoozeNow first
 * writes the checkbox into the scanner policy, then snoozes both features. Any property change
 * other than the saved label itself hides the "changes saved" label.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;
using Jalvivik.Common;
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Net;
using static Jalvivik.ObjectModule.Protocol;

namespace Jalvivik.ManagementConsole.VM.Security
{
    public class SnoozeVM : BaseVM, IDisposable
    {
        private ManagedExecutableUI _btnSnooze;
        private bool _chkOnSnoozePauseScans_Checked;
        private int _txtSnoozeMinutes_Val;
        private bool _lblChangesSaved_Show;
        private readonly ICommand _btnSnooze_Click;
        private readonly ICommand _btnBack_Click;
        private bool _pnlSnoozeSettings_Visible;

        public int txtSnoozeMinutes_Val
        {
            get { return _txtSnoozeMinutes_Val; }
            set
            {
                // Notifies only on a real change, so the default of 10 set in the constructor does
                // not re-raise if the value is assigned again.
                if (value != _txtSnoozeMinutes_Val)
                {
                    _txtSnoozeMinutes_Val = value;
                    NotifyPropertyChanged("txtSnoozeMinutes_Val");
                }
            }
        }

        public bool lblChangesSaved_Show
        {
            get { return _lblChangesSaved_Show; }
            set
            {
                if (value != _lblChangesSaved_Show)
                {
                    _lblChangesSaved_Show = value;
                    NotifyPropertyChanged("lblChangesSaved_Show");
                }
            }
        }


        public ManagedExecutableUI btnSnooze
        {
            get { return _btnSnooze; }
            set
            {
                if (value != _btnSnooze)
                {
                    _btnSnooze = value;
                    NotifyPropertyChanged("btnSnooze");
                }
            }
        }

        public bool chkOnSnoozePauseScans_Checked
        {
            get { return _chkOnSnoozePauseScans_Checked; }
            set
            {
                if (value != _chkOnSnoozePauseScans_Checked)
                {
                    _chkOnSnoozePauseScans_Checked = value;
                    NotifyPropertyChanged("chkOnSnoozePauseScans_Checked");
                }
            }
        }

        public ICommand btnSnooze_Click
        {
            get { return _btnSnooze_Click; }
        }

        public ICommand btnBack_Click
        {
            get { return _btnBack_Click; }
        }

        public bool pnlSnoozeSettings_Visible
        {
            get { return _pnlSnoozeSettings_Visible; }
            set
            {
                _pnlSnoozeSettings_Visible = value;
                NotifyPropertyChanged("pnlSnoozeSettings_Visible");
                // pnlError_Visible has no setter and is derived from this flag, so its
                // notification is raised here.
                NotifyPropertyChanged("pnlError_Visible");
            }
        }
        public bool pnlError_Visible
        {
            get { return !_pnlSnoozeSettings_Visible; }
        }

        readonly FeaturesDataAccess _da;

        public SnoozeVM(BaseVM parent) : base(parent, ViewMode.View)
        {
            // This button's action calls SnoozeNow directly, whereas btnSnooze_Click goes through
            // SnoozeCommand.
            _btnSnooze = new ManagedExecutableUI(parameter => SnoozeNow(), null);
            _da = new FeaturesDataAccess();
            _btnSnooze_Click = new SnoozeCommand(this);
            _btnBack_Click = new RelayCommand(GoBack);
            // The handler is attached before the default minutes are set, so that first assignment
            // already passes through it.
            PropertyChanged += SnoozeVM_PropertyChanged;
            txtSnoozeMinutes_Val = 10;
        }

        private void SnoozeVM_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            //When anything is changed, goes to default state. Keepign a different one would be too confusing
            if (e.PropertyName != "lblChangesSaved_Show")
                lblChangesSaved_Show = false;
        }

        void IDisposable.Dispose()
        {
        }

        internal void SnoozeNow()
        {
            // The pause-scans choice is saved into the AntiVirus scanner policy before either
            // snooze request is made.
            var avPolicies = _da.GetPolicies<AVScannerPolicyPacket>(FeatureType.AntiVirusFeature, AVScanner.SubTypeScannerPolicy);
            avPolicies.OnSnoozePauseScans = chkOnSnoozePauseScans_Checked;
            _da.SetPolicies(FeatureType.AntiVirusFeature, avPolicies);

            // Minutes are converted to milliseconds: for example, 10 minutes becomes 10 × 60 ×
            // 1000 = 600000.
            bool isAVSnoozed = _da.Snooze(FeatureType.AntiVirusFeature, txtSnoozeMinutes_Val * 60 * 1000);
            bool isATCSnoozed = _da.Snooze(FeatureType.AVCFeature, txtSnoozeMinutes_Val * 60 * 1000);

            // The saved message appears only when both snooze calls report success; on any failure
            // nothing changes in the view.
            if (isAVSnoozed && isATCSnoozed)
                lblChangesSaved_Show = true;
        }

        public override void PrepareToShow()
        {
            var avPolicies = _da.GetPolicies<AVScannerPolicyPacket>(FeatureType.AntiVirusFeature, AVScanner.SubTypeScannerPolicy);

            // Only an EnableRT value equal to true shows the snooze settings; any other value
            // shows pnlError_Visible instead.
            pnlSnoozeSettings_Visible = avPolicies.EnableRT == true;
            chkOnSnoozePauseScans_Checked = avPolicies.OnSnoozePauseScans;
        }

        private void GoBack()
        {
            (ViewNavigation.MainWindow.vmSecurityPage.NVM as SecurityPageVM).vmOverviewPage.Show(true);
        }
    }
}
