/*
 * Backs the privacy settings page with a single camera-detector switch stored inside the antivirus
 * scanner policy. PrepareToShow loads the policy through GetDA and copies its privacy flag into
 * chkEnableCamDetector_Checked. Saving goes through SaveDA, whether it comes from the BtnApply
 * action or from the save command. SaveDA rereads the policy, overwrites only that flag and writes
 * the whole packet back. lblChangesSaved_Show turns on only after a successful write, and it turns
 * off again on a checkbox change, when the exclusions modal opens, on Cancel and in
 * InitializePage.
 */
using Jalvivik.Common;
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ManagementConsole.VM.Security;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Net;
using static Jalvivik.ObjectModule.Protocol;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using Jalvivik.ManagementConsole.VM;

namespace Jalvivik.ManagementConsole.VM.Security
{
    public class PrivacySettingsVM : BaseVM, IDisposable
    {
        private readonly ICommand _btnExclusions_Click;
        private readonly ICommand _btnVisitMSPrivacy_Click;

        private readonly ICommand _btnSave_Click;
        private readonly ICommand _btnCancel_Click;

        private bool _chkEnableCamDetector_Checked;
        public bool chkEnableCamDetector_Checked
        {
            get { return _chkEnableCamDetector_Checked; }
            set
            {
                // Notifies only on a real change, so when GetDA reloads the same value, the
                // handler that hides the saved label does not run.
                if (value != this._chkEnableCamDetector_Checked)
                {
                    this._chkEnableCamDetector_Checked = value;
                    NotifyPropertyChanged("chkEnableCamDetector_Checked");
                }                
            }
        }

        private bool _lblChangesSaved_Show;
        public bool lblChangesSaved_Show
        {
            get { return _lblChangesSaved_Show; }
            set
            {
                if (value != this._lblChangesSaved_Show)
                {
                    this._lblChangesSaved_Show = value;
                    NotifyPropertyChanged("lblChangesSaved_Show");
                }
            }
        }

        private CamMikeExclusionsVM _vmExclusions;
        public CamMikeExclusionsVM vmExclusions
        {
            get { return _vmExclusions; }
            set
            {
                if (value != this._vmExclusions)
                {
                    this._vmExclusions = value;
                    NotifyPropertyChanged("vmExclusions");
                }
            }
        }

        private ManagedExecutableUI _BtnApply;
        public ManagedExecutableUI BtnApply
        {
            get { return _BtnApply; }
            set
            {
                if (this._BtnApply != value)
                {
                    this._BtnApply = value;
                    NotifyPropertyChanged("BtnApply");
                }
            }
        }

        public ICommand btnSave_Click
        {
            get { return _btnSave_Click; }
        }

        public ICommand btnCancel_Click
        {
            get
            {
                return _btnCancel_Click;
            }
        }

        public ICommand btnExclusions_Click
        {
            get { return _btnExclusions_Click; }
        }

        public ICommand btnVisitMSPrivacy_Click
        {
            get { return _btnVisitMSPrivacy_Click; }
        }

        public PrivacySettingsVM(BaseVM parent) : base(parent, ViewMode.View)
        {
            // The exclusions view model is created once per page, with this page as its parent,
            // and every click of btnExclusions_Click reuses it.
            vmExclusions = new CamMikeExclusionsVM(this, ViewMode.Modal);
            // The page listens to its own PropertyChanged, so any change of the checkbox hides a
            // saved message that no longer applies. The change can come from the user or from
            // GetDA loading a different value.
            PropertyChanged += CamMicExclusionsVM_PropertyChanged;

            // Assigned to the field directly, so construction raises no BtnApply notification. The
            // action ignores its argument and runs the same save as btnSave_Click.
            _BtnApply = new ManagedExecutableUI(ex => { SaveDA(); }, null);
            _btnSave_Click = new PrivacySettingsSaveCommand(this);
            _btnCancel_Click = new PrivacySettingsCancelCommand(this);
            _btnExclusions_Click = new RelayCommand(ExclusionsExecute);
            _btnVisitMSPrivacy_Click = new RelayCommand(VisitMSPrivacyExecute);
        }

        private void CamMicExclusionsVM_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "chkEnableCamDetector_Checked")
            {
                this.lblChangesSaved_Show = false;
            }
        }

        private void VisitMSPrivacyExecute()
        {
            CommonHelper.VisitMSPrivacy();
        }

        private void ExclusionsExecute()
        {
            this.vmExclusions.Show(true, null);

            this.lblChangesSaved_Show = false; // don't let the 'Changed Saved' when showing exclusions
        }

        void IDisposable.Dispose()
        {
        }

        public override void InitializePage()
        {
            base.InitializePage();
            this.lblChangesSaved_Show = false;
        }

        public override void PrepareToShow()
        {
            // Reloads from the policy each time the page is prepared, so a checkbox edit that was
            // never saved is overwritten.
            GetDA();
        }

        private void GetDA()
        {
            var dataAccess = new FeaturesDataAccess();
            // Asks only for the scanner policy subtype. ElementAt(0) below expects at least one
            // policy back and throws on an empty result.
            var policies = dataAccess.GetPolicies(FeatureType.AntiVirusFeature, new List<string>() { AVScanner.SubTypeScannerPolicy });
            AVScannerPolicyPacketCDLP policyPacket = new AVScannerPolicyPacketCDLP();
            policyPacket.GetPacket(policies.ElementAt(0));

            chkEnableCamDetector_Checked = policyPacket.privacy.Enabled;
        }
        internal void Cancel()
        {
            // The label is cleared before Refresh runs, so no saved message stays on screen past a
            // cancel.
            this.lblChangesSaved_Show = false;
            Refresh();
        }

        /// <summary>
        /// Reads the policy again instead of keeping the copy from GetDA. Every other field of the
        /// scanner policy is then written back as it stands now, and only privacy.Enabled takes the
        /// checkbox value.
        /// </summary>
        internal void SaveDA()
        {
            var dataAccess = new FeaturesDataAccess();
            var policies = dataAccess.GetPolicies(FeatureType.AntiVirusFeature, new List<string>() { AVScanner.SubTypeScannerPolicy });
            AVScannerPolicyPacketCDLP policyPacket = new AVScannerPolicyPacketCDLP();
            policyPacket.GetPacket(policies.ElementAt(0));

            policyPacket.privacy.Enabled = chkEnableCamDetector_Checked;

            var newPolicies = new List<string>() { policyPacket.ToJson() };
            // When SetPolicies returns false, nothing is raised or shown here, and the label keeps
            // whatever value it already had.
            if (dataAccess.SetPolicies(FeatureType.AntiVirusFeature, newPolicies))
            {
                this.lblChangesSaved_Show = true;
            }
        }
    }

    public class PrivacySettingsSaveCommand : BaseCommand
    {
        private readonly PrivacySettingsVM vm;

        public PrivacySettingsSaveCommand(PrivacySettingsVM _obj)
        {
            vm = _obj;
        }

        public override void ExecuteWithAuthorization(object parameter)
        {
            // Only forwards to SaveDA, the same method the BtnApply action calls.
            vm.SaveDA();
        }
    }

    public class PrivacySettingsCancelCommand : ICommand
    {
        private readonly PrivacySettingsVM vm;

        public PrivacySettingsCancelCommand(PrivacySettingsVM _obj)
        {
            vm = _obj;
        }

        /// <summary>
        /// The add and remove accessors drop handlers because CanExecute never changes, so there is
        /// never anything to announce.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            vm.Cancel();
        }
    }
}
