/*
 * Loads and saves web protection settings drawn from two sources: the on/off status of the domain,
 * public and private Windows Firewall features, and the malware plugin's global-settings policy
 * packet. PrepareToShow runs GetDA, which reads each part in its own try block, logs the failing
 * step and rethrows, and builds one WebProtectionModel only after every part has been read.
 * PrepareToSave runs SaveDA, which writes the three firewall statuses, rereads the stored
 * global-settings packet, sets the four fields this page edits and sends the packet's JSON back.
 * Exclusions are edited in a separate modal view model.
 */
using Jalvivik.Common;
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.MalwarePlugin;
using Jalvivik.ObjectModule.Net;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Jalvivik.ManagementConsole.VM.Security
{
    public class WebProtectionVM : BaseVM, IDisposable
    {
        private ManagedUIElement _pnlFireWallSettings;
        /// <summary>
        /// This setter, like the one for pnlAdsBlockerSettings, notifies on every assignment
        /// without comparing values.
        /// </summary>
        public ManagedUIElement pnlFireWallSettings { get { return _pnlFireWallSettings; } set { _pnlFireWallSettings = value; NotifyPropertyChanged("pnlFireWallSettings"); } }

        public System.Windows.Input.ICommand btnCancelWebProtection_Click { get; set; }
        public System.Windows.Input.ICommand btnApplyWebProtection_Click { get; set; }
        public System.Windows.Input.ICommand btnExclusions_Click { get; set; }

        private ManagedExecutableUI _BtnApply;
        public ManagedExecutableUI BtnApply { get { return _BtnApply; } set { if (value != _BtnApply) { _BtnApply = value; NotifyPropertyChanged("BtnApply"); } } }

        private ManagedUIElement _pnlAdsBlockerSettings;
        public ManagedUIElement pnlAdsBlockerSettings { get { return _pnlAdsBlockerSettings; } set { _pnlAdsBlockerSettings = value; NotifyPropertyChanged("pnlAdsBlockerSettings"); } }

        private WebProtectionExclusionsVM _vmExclusions;
        public WebProtectionExclusionsVM vmExclusions { get { return _vmExclusions; } set { if (value != _vmExclusions) { _vmExclusions = value; NotifyPropertyChanged("vmExclusions"); } } }

        private readonly FeaturesDataAccess _da;

        public WebProtectionVM(BaseVM parent) : base(parent)
        {
            // The exclusions view model is created once in modal mode and shown by
            // btnExclusions_Click.
            vmExclusions = new WebProtectionExclusionsVM(this, ViewMode.Modal);
            pnlFireWallSettings = new ManagedUIElement();
            pnlAdsBlockerSettings = new ManagedUIElement();
            _da = new FeaturesDataAccess();
            // The apply button is authorized through its UI policy (WebProtectionVM.BtnApply), as
            // the other settings pages' buttons are, not through WebProtectionApplyCommand.
            _BtnApply = new ManagedExecutableUI(p => ApplyWebProtectionExecute(), null);
            btnCancelWebProtection_Click = new Controls.RelayCommand(CancelWebProtectionExecute);
            // Each execution of this command ends in ApplyWebProtectionExecute, the same method
            // the BtnApply delegate calls.
            btnApplyWebProtection_Click = new WebProtectionApplyCommand(this);
            btnExclusions_Click = new Controls.RelayCommand(() => vmExclusions.Show());
        }

        /// <summary>
        /// Internal so WebProtectionApplyCommand can call it; it runs the base Save.
        /// </summary>
        internal void ApplyWebProtectionExecute()
        {
            Save();
        }

        private void CancelWebProtectionExecute()
        {
            Refresh();
        }

        private void SaveDA()
        {
            // firewall
            var mdl = Model as WebProtectionModel;
            // The firewall statuses are sent before the policy is read, so if the read below
            // throws, these three changes have already been written.
            _da.SetProtectionStatus(FeatureType.DomainWindowsFirewallFeature, mdl.ChkDomainNetworkProtection_Checked ? Protection.On : Protection.Off);
            _da.SetProtectionStatus(FeatureType.PublicWindowsFirewallFeature, mdl.ChkPublicNetworkProtection_Checked ? Protection.On : Protection.Off);
            _da.SetProtectionStatus(FeatureType.PrivateWindowsFirewallFeature, mdl.ChkPrivateNetworkProtection_Checked ? Protection.On : Protection.Off);

            // FirstOrDefault yields null for an empty list, which the next check turns into a
            // logged exception.
            var mwPluginPolicy = _da.GetPolicies(FeatureType.MalwarePluginFeature, new List<string> { Protocol.MalwarePlugin.SubTypeGlobalSett }).FirstOrDefault();
            if (mwPluginPolicy == null)
            {
                // This is logged and thrown, so the caller sees the failure.
                Logger.Instance.Error("GetPolicies returns null");
                throw new Exception("GetPolicies returns null");
            }

            // The packet is built from the currently stored JSON rather than a blank one, and only
            // the four fields below are set from the model.
            var pckg = new malwarePluginGlobalSettingsPolicyPacket(mwPluginPolicy);
            pckg.IsEnabled = mdl.ChkProtectionOn_Checked;
            pckg.IsSSLEnabled = mdl.ChkScanSecuredContentOn_Checked;

            pckg.PowerShellExploitEnabled = mdl.ChkPowershellExploitProtection_Checked;

            pckg.IsAdsBlockerEnabled = mdl.ChkAdsBlocker_Checked;

            // The packet goes back as a single JSON string in a list.
            _da.SetPolicies(FeatureType.MalwarePluginFeature, new List<string>() { pckg.ToJson() });
        }

        private void GetDA()
        {
            string str;
            try
            {
                str = _da.GetPolicies(FeatureType.MalwarePluginFeature, new List<string> { Protocol.MalwarePlugin.SubTypeGlobalSett }).FirstOrDefault();
                if (str == null)
                {
                    // This exception is caught by the handler below, logged as a policy read
                    // failure and rethrown.
                    throw new Exception("GetPolicies returns null");
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Failed to get policies", e);
                // Each stage has its own try block, so the log names the stage that failed; a bare
                // throw keeps the original stack trace.
                throw;
            }

            malwarePluginGlobalSettingsPolicyPacket packet = null;
            try
            {
                packet = new malwarePluginGlobalSettingsPolicyPacket(str);
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Failed to create packet from policies", e);
                throw;
            }

            // The flags are nullable because they are assigned inside the try block; the catch
            // always rethrows, so the .Value reads below only run after all three have been set.
            bool? chkDomainNetworkProtection_Checked = null, chkPublicNetworkProtection_Checked = null, chkPrivateNetworkProtection_Checked = null;
            try
            {
                // Any status other than Protection.Off, not only On, shows the checkbox as
                // checked.
                chkDomainNetworkProtection_Checked = _da.GetProtectionStatus(FeatureType.DomainWindowsFirewallFeature) != Protection.Off;
                chkPublicNetworkProtection_Checked = _da.GetProtectionStatus(FeatureType.PublicWindowsFirewallFeature) != Protection.Off;
                chkPrivateNetworkProtection_Checked = _da.GetProtectionStatus(FeatureType.PrivateWindowsFirewallFeature) != Protection.Off;
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Failed to get firewall status", e);
                throw;
            }

            try
            {
                // The model is fully built before being assigned, so if building throws, the
                // previous Model stays in place.
                var mdl = new WebProtectionModel
                {
                    ChkDomainNetworkProtection_Checked = chkDomainNetworkProtection_Checked.Value,
                    ChkPublicNetworkProtection_Checked = chkPublicNetworkProtection_Checked.Value,
                    ChkPrivateNetworkProtection_Checked = chkPrivateNetworkProtection_Checked.Value,
                    ChkProtectionOn_Checked = packet.IsEnabled,
                    ChkScanSecuredContentOn_Checked = packet.IsSSLEnabled,

                    ChkPowershellExploitProtection_Checked = packet.PowerShellExploitEnabled,

                    ChkAdsBlocker_Checked = packet.IsAdsBlockerEnabled
                };

                Model = mdl;
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Failed to build model", e);
                throw;
            }
        }

        public override void PrepareToShow()
        {
            GetDA();
        }

        public override void PrepareToSave()
        {
            SaveDA();
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Holds the seven checkbox states edited on the web protection page; each setter notifies on
    /// every assignment, even when the value is unchanged.
    /// </summary>
    public class WebProtectionModel : BaseModel
    {
        private bool _chkScanSecuredContentOn_Checked;
        public bool ChkScanSecuredContentOn_Checked { get { return _chkScanSecuredContentOn_Checked; } set { _chkScanSecuredContentOn_Checked = value; NotifyPropertyChanged("ChkScanSecuredContentOn_Checked"); } }

        private bool _chkProtectionOn_Checked;
        public bool ChkProtectionOn_Checked { get { return _chkProtectionOn_Checked; } set { _chkProtectionOn_Checked = value; NotifyPropertyChanged("ChkProtectionOn_Checked"); } }

        private bool _chkPrivateNetworkProtection_Checked;
        public bool ChkPrivateNetworkProtection_Checked { get { return _chkPrivateNetworkProtection_Checked; } set { _chkPrivateNetworkProtection_Checked = value; NotifyPropertyChanged("ChkPrivateNetworkProtection_Checked"); } }

        private bool _chkPublicNetworkProtection_Checked;
        public bool ChkPublicNetworkProtection_Checked { get { return _chkPublicNetworkProtection_Checked; } set { _chkPublicNetworkProtection_Checked = value; NotifyPropertyChanged("ChkPublicNetworkProtection_Checked"); } }

        private bool _chkDomainNetworkProtection_Checked;
        public bool ChkDomainNetworkProtection_Checked { get { return _chkDomainNetworkProtection_Checked; } set { _chkDomainNetworkProtection_Checked = value; NotifyPropertyChanged("ChkDomainNetworkProtection_Checked"); } }

        private bool _ChkPowershellExploitProtection_Checked;
        public bool ChkPowershellExploitProtection_Checked { get { return _ChkPowershellExploitProtection_Checked; } set { _ChkPowershellExploitProtection_Checked = value; NotifyPropertyChanged("ChkPowershellExploitProtection_Checked"); } }

        private bool _ChkAdsBlocker_Checked;
        public bool ChkAdsBlocker_Checked { get { return _ChkAdsBlocker_Checked; } set { _ChkAdsBlocker_Checked = value; NotifyPropertyChanged("ChkAdsBlocker_Checked"); } }
    }

    /// <summary>
    /// Overrides ExecuteWithAuthorization from BaseCommand and forwards to the view model's
    /// ApplyWebProtectionExecute, ignoring the parameter.
    /// </summary>
    public class WebProtectionApplyCommand : BaseCommand
    {
        private readonly WebProtectionVM vm;

        public WebProtectionApplyCommand(WebProtectionVM _obj)
        {
            vm = _obj;
        }

        public override void ExecuteWithAuthorization(object parameter)
        {
            vm.ApplyWebProtectionExecute();
        }
    }
}
