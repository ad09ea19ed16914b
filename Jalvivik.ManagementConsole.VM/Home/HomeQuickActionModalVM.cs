/*
 * Builds the quick-action picker: ShowModal fills lstFeatures with one group of actions for each
 * feature the current product is entitled to, in a fixed order. The apply command stores the
 * chosen action in SelectedAction and then raises Apply, and cancel raises Cancel, so a caller
 * subscribes to both events and reads SelectedAction inside the Apply handler. Both events are
 * raised with a null sender and null arguments.
 */
using Jalvivik.ManagementConsole.VM.Controls;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using static Jalvivik.ManagementConsole.VM.Utils;
using System.Windows.Input;
using Jalvivik.ObjectModule.Net;

namespace Jalvivik.ManagementConsole.VM.Home
{
    /// <summary>
    /// One selectable action; Action is a code read together with Feature, since the same number
    /// (1, for example) appears under several features.
    /// </summary>
    public struct QuickActionAction
    {
        public string Name { get; set; }
        public FeatureType Feature { get; set; }
        public int Action { get; set; }
    }

    /// <summary>
    /// A group of actions shown under one image path and localized name.
    /// </summary>
    public struct QuickActionFeature
    {
        public string Image { get; set; }
        public string Name { get; set; }

        public List<QuickActionAction> Actions { get; set; }
    }


    /// <summary>
    /// View model for the quick-action modal; its list is only filled when ShowModal is called.
    /// </summary>
    public class HomeQuickActionModalVM : BaseVM
    {
        bool _pnlNotEntitled_Visible;
        /// <summary>
        /// Raises a change notification on every set, even when the value is the same.
        /// </summary>
        public bool pnlNotEntitled_Visible
        {
            get
            {
                return _pnlNotEntitled_Visible;
            }
            set
            {
                _pnlNotEntitled_Visible = value;
                NotifyPropertyChanged("pnlNotEntitled_Visible");
            }
        }

        List<QuickActionFeature> _lstFeatures;
        /// <summary>
        /// ShowModal replaces the whole list so the setter's notification rebinds the view;
        /// changing items inside the list raises nothing.
        /// </summary>
        public List<QuickActionFeature> lstFeatures
        {
            get
            {
                return _lstFeatures;
            }
            set
            {
                _lstFeatures = value;
                NotifyPropertyChanged("lstFeatures");
            }
        }

        bool _btnApply_Enabled;

        /// <summary>
        /// Notifies on every assignment, like the other panel properties.
        /// </summary>
        public bool btnApply_Enabled
        {
            get
            {
                return _btnApply_Enabled;
            }
            set
            {
                _btnApply_Enabled = value;
                NotifyPropertyChanged("btnApply_Enabled");
            }
        }


        /// <summary>
        /// Plain field that raises no notification; until apply runs it holds the default struct,
        /// with a null Name and Action 0.
        /// </summary>
        public QuickActionAction SelectedAction;

        //event triggered on cancel
        public event EventHandler Cancel;

        //event triggered on apply
        public event EventHandler Apply;

        /// <summary>
        /// Commands are created once in the constructor and exposed read-only, so bindings always
        /// see the same instances.
        /// </summary>
        readonly ICommand _btnApply_Click;
        public ICommand btnApply_Click => _btnApply_Click;
        readonly ICommand _btnCancel_Click;
        public ICommand btnCancel_Click => _btnCancel_Click;

        /// <summary>
        /// showNotEntitled only sets the starting visibility of the not-entitled panel.
        /// </summary>
        public HomeQuickActionModalVM(BaseVM parent, bool showNotEntitled = false)
            : base(parent, ViewMode.View)
        {
            pnlNotEntitled_Visible = showNotEntitled;
            PropertyChanged += PrivacyStoreAppsModalVM_PropertyChanged;

            _btnApply_Click = new RelayCommand<QuickActionAction>(ApplyExecute);
            _btnCancel_Click = new RelayCommand(CancelExecute);
        }

        private void PrivacyStoreAppsModalVM_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {

        }

        /// <summary>
        /// Rebuilt from scratch on each call; a product with no matching entitlements gets an empty
        /// list, not null.
        /// </summary>
        public void ShowModal()
        {
            var QuickActionFeatures = new List<QuickActionFeature>();
            Products products = InteractivityVM.Instance.Products;

            if (products.CurrentProduct.EntitledFeatures.Contains(FeatureType.AntiVirusFeature))
            {
                QuickActionFeatures.Add(new QuickActionFeature
                {
                    Image = "pack://siteoforigin:,,,/Assets/HomeButton_Security.png",
                    Name = Resx("JID_MC_HOME_PAGE_BUTTON_SECURITY"),
                    Actions = new List<QuickActionAction>() {
                        new QuickActionAction{Name = Resx("JID_MC_BTN_QUICK_ACTION_SECURITY_QUICK_SCAN"), Action = 1, Feature=FeatureType.AntiVirusFeature},
                        new QuickActionAction{Name = Resx("JID_MC_BTN_QUICK_ACTION_SECURITY_FULL_SCAN"), Action = 6, Feature=FeatureType.AntiVirusFeature},
                        new QuickActionAction{Name = Resx("JID_MC_BTN_QUICK_ACTION_SECURITY_SYSTEM_SCAN"), Action = 3, Feature=FeatureType.AntiVirusFeature},
                        new QuickActionAction{Name = Resx("JID_MC_BTN_QUICK_ACTION_SECURITY_CUSTOM_SCAN"), Action = 4, Feature=FeatureType.AntiVirusFeature},
                        new QuickActionAction{Name = Resx("JID_MC_BTN_QUICK_ACTION_SECURITY_REPORTS"), Action = 44, Feature=FeatureType.AntiVirusFeature},
                        new QuickActionAction{Name = Resx("JID_MC_BTN_QUICK_ACTION_SECURITY_QUARANTINE"), Action = 45, Feature=FeatureType.AntiVirusFeature}
                    }
                });
            }

            if (products.CurrentProduct.EntitledFeatures.Contains(FeatureType.TuneupFeature))
            {
                QuickActionFeatures.Add(new QuickActionFeature
                {
                    Image = "pack://siteoforigin:,,,/Assets/HomeButton_Tuneup.png",
                    Name = Resx("JID_MC_HOME_PAGE_BUTTON_TUNEUP"),
                    Actions = new List<QuickActionAction>() {
                        new QuickActionAction{Name = Resx("JID_MC_BTN_QUICK_ACTION_TUNEUP_SCAN"), Action = 1, Feature=FeatureType.TuneupFeature},
                        new QuickActionAction{Name = Resx("JID_MC_BTN_QUICK_ACTION_TUNEUP_REPORTS"), Action = 10, Feature=FeatureType.TuneupFeature}
                        
                    }
                });
            }

            if (products.CurrentProduct.EntitledFeatures.Contains(FeatureType.VulnerabilityFeature))
            {
                QuickActionFeatures.Add(new QuickActionFeature
                {
                    Image = "pack://siteoforigin:,,,/Assets/HomeButton_Vulnerability.png",
                    Name = Resx("JID_MC_HOME_PAGE_BUTTON_VULNERABILITY"),
                    Actions = new List<QuickActionAction>() {
                        new QuickActionAction{Name = Resx("JID_MC_BTN_QUICK_ACTION_VULNERABILITY_SCAN"), Action = 1, Feature=FeatureType.VulnerabilityFeature},
                        new QuickActionAction{Name = Resx("JID_MC_BTN_QUICK_ACTION_VULNERABILITY_REPORTS"), Action = 11, Feature=FeatureType.VulnerabilityFeature}
                    }
                });
            }
             
            // Backup also needs a known backup SDK: a product entitled to backup while the SDK is
            // UnknownSDK gets no backup group.
            if (products.CurrentProduct.EntitledFeatures.Contains(FeatureType.BackupFeature) && InteractivityVM.Instance.BackupSDK != Jalvivik.ObjectModule.Backup.BackupSDKType.UnknownSDK)
            {
                QuickActionFeatures.Add(new QuickActionFeature
                {
                    Image = "pack://siteoforigin:,,,/Assets/HomeButton_Backup.png",
                    Name = Resx("JID_MC_HOME_PAGE_BUTTON_BACKUP"),
                    Actions = new List<QuickActionAction>() {
                        new QuickActionAction{Name = Resx("JID_MC_BTN_QUICK_ACTION_BACKUP_BACKUP"), Action = 1, Feature=FeatureType.BackupFeature},
                        new QuickActionAction{Name = Resx("JID_MC_BTN_QUICK_ACTION_BACKUP_RESTORE"), Action = 8, Feature=FeatureType.BackupFeature},
                        new QuickActionAction{Name = Resx("JID_MC_BTN_QUICK_ACTION_BACKUP_REPORTS"), Action = 14, Feature=FeatureType.BackupFeature}
                    }
                });
            }

            if (products.CurrentProduct.EntitledFeatures.Contains(FeatureType.myKidsFeature))
            {
                QuickActionFeatures.Add(new QuickActionFeature
                {
                    Image = "pack://siteoforigin:,,,/Assets/HomeButton_Family.png",
                    Name = Resx("JID_MC_HOME_PAGE_BUTTON_FAMILYPROTECTION"),
                    Actions = new List<QuickActionAction>() {
                        new QuickActionAction{Name = Resx("JID_MC_BTN_QUICK_ACTION_FAMILY_PROTECTION_REPORTS"), Action = 4, Feature=FeatureType.myKidsFeature},
                    }
                });
            }

            // Assigned once at the end so the view gets a single change notification with the
            // finished list.
            lstFeatures = QuickActionFeatures;

        }


        /// <summary>
        /// SelectedAction is set before Apply is raised so handlers can read it; with no
        /// subscribers the choice is stored and nothing else happens.
        /// </summary>
        private void ApplyExecute(QuickActionAction param)
        {
            SelectedAction = param;
            Apply?.Invoke(null, null);
        }

        /// <summary>
        /// Only raises Cancel and leaves SelectedAction unchanged.
        /// </summary>
        private void CancelExecute()
        {
            Cancel?.Invoke(null, null);
        }

    }
}
