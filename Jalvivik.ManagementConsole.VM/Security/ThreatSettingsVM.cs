/*
 * View model for a threat-protection settings page. GetDA loads the antivirus scanner policy
 * packet and the web-shield global settings through FeaturesDataAccess and copies their fields
 * into bindable properties. SaveDA fetches both packets again, writes the property values over
 * them and sends each one back as JSON. Every setter raises PropertyChanged only on a real change,
 * and the view model listens to its own event to redraw custom fields, show the custom-settings
 * button and hide the "changes saved" label. The command classes at the end only forward to the
 * view model's internal methods.
 */
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ObjectModule;
using System;
using System.Collections.Generic;
using System.Windows.Input;
using Jalvivik.Common;
using System.ComponentModel;
using static Jalvivik.ObjectModule.AVUtils;
using Jalvivik.ObjectModule.Common;
using Jalvivik.ObjectModule.MalwarePlugin;
using System.Linq;
using Jalvivik.ObjectModule.Net;

namespace Jalvivik.ManagementConsole.VM.Security
{
    public class ThreatSettingsVM : BaseVM, IDisposable
    {
        #region Properties

        /// <summary>
        /// Backing store for btnSave, whose property sits at the end of this region; the
        /// constructor fills it with an action that calls SaveDA.
        /// </summary>
        private ManagedExecutableUI _btnSave;
        private bool _radSettingsCustom_Checked;
        /// <summary>
        /// Setters in this region share one pattern: store the value and notify only when it
        /// differs, so assigning the same value twice notifies once. Setting this one to true makes
        /// the PropertyChanged handler redraw the custom fields from _currentPolicies; setting it
        /// to false does nothing more.
        /// </summary>
        public bool radSettingsCustom_Checked
        {
            get { return _radSettingsCustom_Checked; }
            set
            {
                if (value != _radSettingsCustom_Checked)
                {
                    _radSettingsCustom_Checked = value;

                    NotifyPropertyChanged("radSettingsCustom_Checked");
                }
            }
        }

        private bool _radSettingsRecommended_Checked;
        /// <summary>
        /// Its setter does not link it to radSettingsCustom_Checked. GetDA writes it as the
        /// complement, and SaveDA reads only the custom flag, so this value alone does not change
        /// what is saved.
        /// </summary>
        public bool radSettingsRecommended_Checked
        {
            get { return _radSettingsRecommended_Checked; }
            set
            {
                if (value != _radSettingsRecommended_Checked)
                {
                    _radSettingsRecommended_Checked = value;

                    NotifyPropertyChanged("radSettingsRecommended_Checked");
                }
            }
        }

        private bool _pnlRegularSettings_Visible;
        /// <summary>
        /// Toggled as a pair with pnlCustomSettings_Visible by InitializeUI, ShowCustomSettings and
        /// BackFromCustomSettings. Changes to either are excluded from hiding the saved label.
        /// </summary>
        public bool pnlRegularSettings_Visible
        {
            get { return _pnlRegularSettings_Visible; }
            set
            {
                if (value != _pnlRegularSettings_Visible)
                {
                    _pnlRegularSettings_Visible = value;

                    NotifyPropertyChanged("pnlRegularSettings_Visible");
                }
            }
        }

        private bool _pnlCustomSettings_Visible;
        public bool pnlCustomSettings_Visible
        {
            get { return _pnlCustomSettings_Visible; }
            set
            {
                if (value != _pnlCustomSettings_Visible)
                {
                    _pnlCustomSettings_Visible = value;

                    NotifyPropertyChanged("pnlCustomSettings_Visible");
                }
            }
        }

        private bool _chkEnableRT_Checked;
        /// <summary>
        /// Loaded from and saved to scanSettings.RealTimeShieldsEnabled in both slider modes,
        /// unlike the custom-only fields.
        /// </summary>
        public bool chkEnableRT_Checked
        {
            get { return _chkEnableRT_Checked; }
            set
            {
                if (value != _chkEnableRT_Checked)
                {
                    _chkEnableRT_Checked = value;

                    NotifyPropertyChanged("chkEnableRT_Checked");
                }
            }
        }

        private double _sliderThreatSettings_Level;
        /// <summary>
        /// The handler truncates this value to int and shows the custom-settings button only at 3.
        /// For example, 3.0 and 3.9 both truncate to 3 and show it, while 2.99 truncates to 2 and
        /// hides it. The exact double comparison means each small drag raises a notification.
        /// </summary>
        public double sliderThreatSettings_Level
        {
            get { return _sliderThreatSettings_Level; }
            set
            {
                if (value != _sliderThreatSettings_Level)
                {
                    _sliderThreatSettings_Level = value;

                    NotifyPropertyChanged("sliderThreatSettings_Level");
                }
            }
        }

        private bool _btnCustomSettings_Visible;
        /// <summary>
        /// Driven only by the slider handler and reset to false by InitializeUI.
        /// </summary>
        public bool btnCustomSettings_Visible
        {
            get { return _btnCustomSettings_Visible; }
            set
            {
                if (value != _btnCustomSettings_Visible)
                {
                    _btnCustomSettings_Visible = value;

                    NotifyPropertyChanged("btnCustomSettings_Visible");
                }
            }
        }

        private bool _chkProtectNetworkDrive_Checked;
        public bool chkProtectNetworkDrive_Checked
        {
            get { return _chkProtectNetworkDrive_Checked; }
            set
            {
                if (value != _chkProtectNetworkDrive_Checked)
                {
                    _chkProtectNetworkDrive_Checked = value;

                    NotifyPropertyChanged("chkProtectNetworkDrive_Checked");
                }
            }
        }

        private bool _chkRealTimeScanAutoStart_Checked;
        public bool chkRealTimeScanAutoStart_Checked
        {
            get { return _chkRealTimeScanAutoStart_Checked; }
            set
            {
                if (value != _chkRealTimeScanAutoStart_Checked)
                {
                    _chkRealTimeScanAutoStart_Checked = value;

                    NotifyPropertyChanged("chkRealTimeScanAutoStart_Checked");
                }
            }
        }

        private bool _chkOnDemandNetworkDrive_Checked;
        public bool chkOnDemandNetworkDrive_Checked
        {
            get { return _chkOnDemandNetworkDrive_Checked; }
            set
            {
                if (value != _chkOnDemandNetworkDrive_Checked)
                {
                    _chkOnDemandNetworkDrive_Checked = value;

                    NotifyPropertyChanged("chkOnDemandNetworkDrive_Checked");
                }
            }
        }

        private bool _chkProtectBrowserDownloads_Checked;
        public bool chkProtectBrowserDownloads_Checked
        {
            get { return _chkProtectBrowserDownloads_Checked; }
            set
            {
                if (value != _chkProtectBrowserDownloads_Checked)
                {
                    _chkProtectBrowserDownloads_Checked = value;

                    NotifyPropertyChanged("chkProtectBrowserDownloads_Checked");
                }
            }
        }

        private bool _chkRealTimeScanArchives_Checked;
        public bool chkRealTimeScanArchives_Checked
        {
            get { return _chkRealTimeScanArchives_Checked; }
            set
            {
                if (value != _chkRealTimeScanArchives_Checked)
                {
                    _chkRealTimeScanArchives_Checked = value;

                    NotifyPropertyChanged("chkRealTimeScanArchives_Checked");
                }
            }
        }

        private bool _chkODScanArchives_Checked;
        public bool chkODScanArchives_Checked
        {
            get { return _chkODScanArchives_Checked; }
            set
            {
                if (value != _chkODScanArchives_Checked)
                {
                    _chkODScanArchives_Checked = value;

                    NotifyPropertyChanged("chkODScanArchives_Checked");
                }
            }
        }

        private bool _chkScanRootkits_Checked;
        public bool chkScanRootkits_Checked
        {
            get { return _chkScanRootkits_Checked; }
            set
            {
                if (value != _chkScanRootkits_Checked)
                {
                    _chkScanRootkits_Checked = value;

                    NotifyPropertyChanged("chkScanRootkits_Checked");
                }
            }
        }

        private bool _chkScanBootSectors_Checked;
        public bool chkScanBootSectors_Checked
        {
            get { return _chkScanBootSectors_Checked; }
            set
            {
                if (value != _chkScanBootSectors_Checked)
                {
                    _chkScanBootSectors_Checked = value;

                    NotifyPropertyChanged("chkScanBootSectors_Checked");
                }
            }
        }

        private bool _radMaxNestedLevel_Auto;
        /// <summary>
        /// Auto and Manual share this one backing field, and Manual is its negation. Each setter
        /// raises both names so that a pair of bound radio buttons stays in step.
        /// </summary>
        public bool radMaxNestedLevel_Auto
        {
            get { return _radMaxNestedLevel_Auto; }
            set
            {
                if (value!=_radMaxNestedLevel_Auto)
                {
                    _radMaxNestedLevel_Auto = value;

                    NotifyPropertyChanged("radMaxNestedLevel_Auto");

                    NotifyPropertyChanged("radMaxNestedLevel_Manual");
                }

            }
        }

        public bool radMaxNestedLevel_Manual
        {
            get { return !_radMaxNestedLevel_Auto; }
            set
            {
                // Example: Auto is true and Manual is set to true. !true is false, which differs
                // from the stored true, so the field becomes false and both notifications fire.
                if (!value != _radMaxNestedLevel_Auto)
                {
                    _radMaxNestedLevel_Auto = !value;

                    NotifyPropertyChanged("radMaxNestedLevel_Manual");

                    NotifyPropertyChanged("radMaxNestedLevel_Auto");
                    
                }

            }
        }

        private int _spinnerMaxNestedLevel_Value;
        public int spinnerMaxNestedLevel_Value
        {
            get { return _spinnerMaxNestedLevel_Value; }
            set
            {
                if (value != _spinnerMaxNestedLevel_Value)
                {
                    _spinnerMaxNestedLevel_Value = value;

                    NotifyPropertyChanged("spinnerMaxNestedLevel_Value");
                }
            }
        }

        private bool _chkEnableQuarantine_Checked;
        public bool chkEnableQuarantine_Checked
        {
            get { return _chkEnableQuarantine_Checked; }
            set
            {
                if (value != _chkEnableQuarantine_Checked)
                {
                    _chkEnableQuarantine_Checked = value;

                    NotifyPropertyChanged("chkEnableQuarantine_Checked");
                }
            }
        }

        private bool _chkCleanSuspicious_Checked;
        public bool chkCleanSuspicious_Checked
        {
            get { return _chkCleanSuspicious_Checked; }
            set
            {
                if (value != _chkCleanSuspicious_Checked)
                {
                    _chkCleanSuspicious_Checked = value;

                    NotifyPropertyChanged("chkCleanSuspicious_Checked");
                }
            }
        }

        private bool _chkProtectUSB_Checked;
        public bool chkProtectUSB_Checked
        {
            get { return _chkProtectUSB_Checked; }
            set
            {
                if (value != _chkProtectUSB_Checked)
                {
                    _chkProtectUSB_Checked = value;

                    NotifyPropertyChanged("chkProtectUSB_Checked");
                }
            }
        }

        private bool _chkScanRegistry_Checked;
        public bool chkScanRegistry_Checked
        {
            get { return _chkScanRegistry_Checked; }
            set
            {
                if (value != _chkScanRegistry_Checked)
                {
                    _chkScanRegistry_Checked = value;

                    NotifyPropertyChanged("chkScanRegistry_Checked");
                }
            }
        }

        private bool _chkScanCookies_Checked;
        public bool chkScanCookies_Checked
        {
            get { return _chkScanCookies_Checked; }
            set
            {
                if (value != _chkScanCookies_Checked)
                {
                    _chkScanCookies_Checked = value;

                    NotifyPropertyChanged("chkScanCookies_Checked");
                }
            }
        }

        private bool _chkScanCloudFiles_Checked;
        public bool chkScanCloudFiles_Checked
        {
            get { return _chkScanCloudFiles_Checked; }
            set
            {
                if (value != _chkScanCloudFiles_Checked)
                {
                    _chkScanCloudFiles_Checked = value;

                    NotifyPropertyChanged("chkScanCloudFiles_Checked");
                }
            }
        }

        private double _sliderScheduleDelay_Value;
        public double sliderScheduleDelay_Value
        {
            get { return _sliderScheduleDelay_Value; }
            set
            {
                if (value != _sliderScheduleDelay_Value)
                {
                    _sliderScheduleDelay_Value = value;

                    NotifyPropertyChanged("sliderScheduleDelay_Value");
                }
            }
        }

        private double _sliderOnDemandDelay_Value;
        public double sliderOnDemandDelay_Value
        {
            get { return _sliderOnDemandDelay_Value; }
            set
            {
                if (value != _sliderOnDemandDelay_Value)
                {
                    _sliderOnDemandDelay_Value = value;

                    NotifyPropertyChanged("sliderOnDemandDelay_Value");
                }
            }
        }

        private bool _lblChangesSaved_Show;
        /// <summary>
        /// Set to true only at the end of SaveDA, when both policy writes report success. The
        /// handler hides it again on most other property changes, and Cancel, ShowCustomSettings
        /// and BackFromCustomSettings hide it directly.
        /// </summary>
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
        private bool _chkEnableAVP_Checked;
        public bool chkEnableAVP_Checked
        {
            get { return _chkEnableAVP_Checked; }
            set
            {
                if (value != _chkEnableAVP_Checked)
                {
                    _chkEnableAVP_Checked = value;

                    NotifyPropertyChanged("chkEnableAVP_Checked");
                }
            }
        }

        private bool _chkEnableAVP_IsVisible;
        public bool chkEnableAVP_IsVisible
        {
            get { return _chkEnableAVP_IsVisible; }
            set
            {
                if (value != _chkEnableAVP_IsVisible)
                {
                    _chkEnableAVP_IsVisible = value;

                    NotifyPropertyChanged("chkEnableAVP_IsVisible");
                }
            }
        }
        private bool _chkEnableWebShield_Checked;
        /// <summary>
        /// Read from and written to the web-shield packet's IsEnabled, not the antivirus packet, so
        /// it is sent in the second SetPolicies call of SaveDA.
        /// </summary>
        public bool chkEnableWebShield_Checked
        {
            get { return _chkEnableWebShield_Checked; }
            set
            {
                if (value != _chkEnableWebShield_Checked)
                {
                    _chkEnableWebShield_Checked = value;

                    NotifyPropertyChanged("chkEnableWebShield_Checked");
                }
            }
        }

        private bool _pnlAVSnoozeWarning_Visible;
        public bool pnlAVSnoozeWarning_Visible
        {
            get { return _pnlAVSnoozeWarning_Visible; }
            set
            {
                if (value != _pnlAVSnoozeWarning_Visible)
                {
                    _pnlAVSnoozeWarning_Visible = value;

                    NotifyPropertyChanged("pnlAVSnoozeWarning_Visible");
                }
            }
        }

        private bool _pnlAVCSnoozeWarning_Visible;
        public bool pnlAVCSnoozeWarning_Visible
        {
            get { return _pnlAVCSnoozeWarning_Visible; }
            set
            {
                if (value != _pnlAVCSnoozeWarning_Visible)
                {
                    _pnlAVCSnoozeWarning_Visible = value;

                    NotifyPropertyChanged("pnlAVCSnoozeWarning_Visible");
                }
            }
        }

       

        private int _comboDeleteQuarantineItemsOlderThan;
        /// <summary>
        /// Holds QuarantineExpirationWeeks exactly as DrawCustomSettings copies it, and SaveDA
        /// writes it back unchanged in custom mode. The bound value is therefore the week count
        /// itself, with no mapping to a list position.
        /// </summary>
        public int comboDeleteQuarantineItemsOlderThan_Value
        {
            get { return _comboDeleteQuarantineItemsOlderThan; }
            set
            {
                if (value != _comboDeleteQuarantineItemsOlderThan)
                {
                    _comboDeleteQuarantineItemsOlderThan = value;

                    NotifyPropertyChanged("comboDeleteQuarantineItemsOlderThan_Value");
                }
            }
        }

        private bool _chkCleanModified_Checked;
        public bool chkCleanModified_Checked
        {
            get { return _chkCleanModified_Checked; }
            set
            {
                if (value != _chkCleanModified_Checked)
                {
                    _chkCleanModified_Checked = value;

                    NotifyPropertyChanged("chkCleanModified_Checked");
                }
            }
        }

        private bool _chkCleanCreated_Checked;
        public bool chkCleanCreated_Checked
        {
            get { return _chkCleanCreated_Checked; }
            set
            {
                if (value != _chkCleanCreated_Checked)
                {
                    _chkCleanCreated_Checked = value;

                    NotifyPropertyChanged("chkCleanCreated_Checked");
                }
            }
        }

        private bool _chkPerformanceMode_Checked;
        public bool chkPerformanceMode_Checked
        {
            get { return _chkPerformanceMode_Checked; }
            set
            {
                if (value != _chkPerformanceMode_Checked)
                {
                    _chkPerformanceMode_Checked = value;

                    NotifyPropertyChanged("chkPerformanceMode_Checked");
                }
            }
        }

        private bool _chkQuarantineApps_Checked;
        public bool chkQuarantineApps_Checked
        {
            get { return _chkQuarantineApps_Checked; }
            set
            {
                if (value != _chkQuarantineApps_Checked)
                {
                    _chkQuarantineApps_Checked = value;

                    NotifyPropertyChanged("chkQuarantineApps_Checked");
                }
            }
        }

        private bool _pnlAVCCustomSettings_Visible;
        public bool pnlAVCCustomSettings_Visible
        {
            get { return _pnlAVCCustomSettings_Visible; }
            set
            {
                if (value != _pnlAVCCustomSettings_Visible)
                {
                    _pnlAVCCustomSettings_Visible = value;

                    NotifyPropertyChanged("pnlAVCCustomSettings_Visible");
                }
            }
        }

        private double _sliderAVCThreshold_Value;
        public double sliderAVCThreshold_Value
        {
            get { return _sliderAVCThreshold_Value; }
            set
            {
                if (value != _sliderAVCThreshold_Value)
                {
                    _sliderAVCThreshold_Value = value;

                    NotifyPropertyChanged("sliderAVCThreshold_Value");
                }
            }
        }

        private int _comboDetectionAction_Value;
        /// <summary>
        /// Index mapping: DrawCustomSettings writes 2 for AskUser and 0 for every other action.
        /// SaveDA writes Remediate for 0 and AskUser for any other value, so 1 and 2 both save as
        /// AskUser.
        /// </summary>
        public int comboDetectionAction_Value
        {
            get { return _comboDetectionAction_Value; }
            set
            {
                if (value != _comboDetectionAction_Value)
                {
                    _comboDetectionAction_Value = value;

                    NotifyPropertyChanged("comboDetectionAction_Value");
                }
            }
        }

        private bool _pnlReadOnlyWarning_Visible;
        /// <summary>
        /// Shown by PromptReadOnlyWaraning and hidden by the response command that it installs;
        /// InitializeUI also hides it.
        /// </summary>
        public bool pnlReadOnlyWarning_Visible
        {
            get { return _pnlReadOnlyWarning_Visible; }
            set
            {
                if (value != _pnlReadOnlyWarning_Visible)
                {
                    _pnlReadOnlyWarning_Visible = value;

                    NotifyPropertyChanged("pnlReadOnlyWarning_Visible");
                }
            }
        }

        private bool _chkArchived_Checked;
        public bool chkArchived_Checked
        {
            get { return _chkArchived_Checked; }
            set
            {
                if (value != _chkArchived_Checked)
                {
                    _chkArchived_Checked = value;

                    NotifyPropertyChanged("chkArchived_Checked");
                }
            }
        }

        private bool _chkRemovable_Checked;
        public bool chkRemovable_Checked
        {
            get { return _chkRemovable_Checked; }
            set
            {
                if (value != _chkRemovable_Checked)
                {
                    _chkRemovable_Checked = value;

                    NotifyPropertyChanged("chkRemovable_Checked");
                }
            }
        }

        private bool _chkDetectPotentials_Checked;
        public bool chkDetectPotentials_Checked
        {
            get { return _chkDetectPotentials_Checked; }
            set
            {
                if (value != _chkDetectPotentials_Checked)
                {
                    _chkDetectPotentials_Checked = value;

                    NotifyPropertyChanged("chkDetectPotentials_Checked");
                }
            }
        }

        private bool _chkAllowSubmissions_Checked;
        public bool chkAllowSubmissions_Checked
        {
            get { return _chkAllowSubmissions_Checked; }
            set
            {
                if (value != _chkAllowSubmissions_Checked)
                {
                    _chkAllowSubmissions_Checked = value;

                    NotifyPropertyChanged("chkAllowSubmissions_Checked");
                }
            }
        }

        private bool _chkCheckWhenModified_Checked;
        public bool chkCheckWhenModified_Checked
        {
            get { return _chkCheckWhenModified_Checked; }
            set
            {
                if (value != _chkCheckWhenModified_Checked)
                {
                    _chkCheckWhenModified_Checked = value;

                    NotifyPropertyChanged("chkCheckWhenModified_Checked");
                }
            }
        }

        private bool _chkPreventHosts_Checked;
        public bool chkPreventHosts_Checked
        {
            get { return _chkPreventHosts_Checked; }
            set
            {
                if (value != _chkPreventHosts_Checked)
                {
                    _chkPreventHosts_Checked = value;

                    NotifyPropertyChanged("chkPreventHosts_Checked");
                }
            }
        }

        private bool _chkHeuristics_Checked;
        public bool chkHeuristics_Checked
        {
            get { return _chkHeuristics_Checked; }
            set
            {
                if (value != _chkHeuristics_Checked)
                {
                    _chkHeuristics_Checked = value;

                    NotifyPropertyChanged("chkHeuristics_Checked");
                }
            }
        }

        /// <summary>
        /// Save wrapper built in the constructor; its delegate ignores the parameter and calls
        /// SaveDA.
        /// </summary>
        public ManagedExecutableUI btnSave
        {
            get { return _btnSave; }
            set
            {
                if (value != _btnSave)
                {
                    _btnSave = value;

                    NotifyPropertyChanged("btnSave");
                }
            }
        }


        #endregion
        /// <summary>
        /// These command properties have no setter and are assigned once in the constructor.
        /// </summary>
        public ICommand btnCancel_Click { get; }
        public ICommand btnSave_Click { get; }
        public ICommand btnUnsnooze_Click { get; }
        private ICommand _btnReadOnlyWarningResponse;
        public ICommand btnWebShield_Click { get; }

        /// <summary>
        /// Replaced on each PromptReadOnlyWaraning call with a command that captures that call's
        /// oldValue. The change notification lets a bound control pick up the new instance.
        /// </summary>
        public ICommand btnReadOnlyWarningResponse
        {
            get { return _btnReadOnlyWarningResponse; }
            set
            {
                if (value != _btnReadOnlyWarningResponse)
                {
                    _btnReadOnlyWarningResponse = value;

                    NotifyPropertyChanged("btnReadOnlyWarningResponse");
                }
            }
        }

        private ManagedExecutableUI _btnUnsnooze;
        /// <summary>
        /// The constructor fills this with an action that passes the parameter's string form to
        /// Unsnooze, so the parameter must be non-null for ToString to succeed.
        /// </summary>
        public ManagedExecutableUI btnUnsnooze
        {
            get { return _btnUnsnooze; }
            set
            {
                if (value != _btnUnsnooze)
                {
                    _btnUnsnooze = value;

                    NotifyPropertyChanged("btnUnsnooze");
                }
            }
        }

        /// <summary>
        /// The base class receives the parent and ViewMode.View. Commands and wrappers are wired
        /// here, and the self-subscription comes last.
        /// </summary>
        public ThreatSettingsVM(BaseVM parent) : base(parent, ViewMode.View)
        {
            btnWebShield_Click = new RelayCommand(() =>
            {
                NavigateToShieldSettings();    
            });                
           
            btnUnsnooze = new ManagedExecutableUI(parameter =>
            {
                Unsnooze(parameter.ToString());
            });
            btnSave = new ManagedExecutableUI(parameter =>
            {
                SaveDA();
            });
           
            // Saving is reachable both through this command and through the btnSave wrapper, and
            // both paths end in SaveDA.
            btnSave_Click = new ThreatSettingsSaveCommand(this);
            btnCancel_Click = new ThreatSettingsCancelCommand(this);
            btnUnsnooze_Click =  new ThreatSettingsUnsnoozeCommand(this);

            // Subscribing to its own event lets plain setters trigger side effects. It is done
            // after btnUnsnooze and btnSave are assigned, so their notifications do not reach the
            // handler.
            this.PropertyChanged += ThreatSettingsVM_PropertyChanged;
        }

        void IDisposable.Dispose()
        {

        }

        /// <summary>
        /// Runs on every PropertyChanged from this instance, including changes made by GetDA and
        /// DrawCustomSettings. A load therefore also hides the saved label.
        /// </summary>
        private void ThreatSettingsVM_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(radSettingsCustom_Checked):
                    // Only a switch into custom mode redraws. Switching back to recommended leaves
                    // the custom fields as they were.
                    if (radSettingsCustom_Checked)
                    {
                        DrawCustomSettings(_currentPolicies);
                    }                    
                    break;
                case nameof(sliderThreatSettings_Level):
                    // The cast truncates toward zero, so any level from 3.0 up to but not
                    // including 4.0 counts as 3.
                    btnCustomSettings_Visible = (int) sliderThreatSettings_Level == 3;
                    break;
            }

            // Any property change not named here hides the saved label, so editing a field after a
            // save removes the confirmation. Setting lblChangesSaved_Show raises PropertyChanged
            // again, but its name is in this list, so the handler does not loop.
            // "NotWaitingForAvailability" is matched by a literal string rather than nameof, so a
            // rename must update this text too.
            if (e.PropertyName != nameof(lblChangesSaved_Show) &&
                e.PropertyName != nameof(Refreshing) &&
                e.PropertyName != nameof(WaitingForAvailability) &&
                e.PropertyName != "NotWaitingForAvailability" &&
                e.PropertyName != nameof(pnlRegularSettings_Visible) &&
                e.PropertyName != nameof(pnlCustomSettings_Visible))
            {
                lblChangesSaved_Show = false;
            }
        }

        /// <summary>
        /// Walks from the main window's security page to its settings page and shows the
        /// web-protection tab.
        /// </summary>
        private void NavigateToShieldSettings()
        {
            ((ViewNavigation.MainWindow.vmSecurityPage.NVM as SecurityPageVM).vmSecuritySettingsPage).vmWebProtectionTab.Show(true);
        }

        /// <summary>
        /// Reloads without calling InitializeUI, so a refresh keeps whichever panel is open. It
        /// returns true after GetDA, which reports a failed load by throwing, not by returning
        /// false.
        /// </summary>
        public override bool PrepareToRefresh()
        {
            GetDA();
            return true;            
        }

        /// <summary>
        /// InitializeUI runs first, so each showing starts on the regular panel with the warning
        /// hidden; GetDA then fills the fields.
        /// </summary>
        public override void PrepareToShow()
        {
            InitializeUI();
            GetDA();
        }

        /// <summary>
        /// Hides the label first, then reloads from the server, which overwrites every unsaved
        /// edit. If GetDA throws, the edits remain in the properties.
        /// </summary>
        internal void Cancel()
        {
            lblChangesSaved_Show = false;
            GetDA();
        }
        
        internal void CustomSettingsSave()
        {
            SaveDA();
        }

        /// <summary>
        /// Drops the unsaved custom settings by reloading them, as Cancel does for the page.
        /// </summary>
        internal void CustomSettingsCancel()
        {
            Cancel();
        }

        /// <summary>
        /// Acts only on the exact, case-sensitive string "AV" and calls Snooze for the antivirus
        /// feature with 0. Any other string does nothing.
        /// </summary>
        internal void Unsnooze(string param)
        {
            if (param == "AV")
            {
                new FeaturesDataAccess().Snooze(FeatureType.AntiVirusFeature, 0);
            }
        }

        /// <summary>
        /// Sets the starting layout; the custom-settings button stays hidden until the slider
        /// handler sees level 3.
        /// </summary>
        private void InitializeUI()
        {
            pnlRegularSettings_Visible = true;
            pnlCustomSettings_Visible = false;

            btnCustomSettings_Visible = false;
            

            pnlReadOnlyWarning_Visible = false;
        }

        /// <summary>
        /// Hides the saved label explicitly, because the two panel properties are exempt from the
        /// handler's label reset.
        /// </summary>
        internal void ShowCustomSettings()
        {
            lblChangesSaved_Show = false;
            pnlRegularSettings_Visible = false;
            pnlCustomSettings_Visible = true;            
        }

        /// <summary>
        /// Mirror of ShowCustomSettings: returns to the regular panel and hides the saved label
        /// explicitly for the same reason.
        /// </summary>
        internal void BackFromCustomSettings()
        {
            lblChangesSaved_Show = false;
            pnlRegularSettings_Visible = true;
            pnlCustomSettings_Visible = false;            
        }

        /// <summary>
        /// Fetches both packets before touching any property, so a failed fetch throws an exception
        /// while the page still shows its previous values.
        /// </summary>
        internal void GetDA()
        {
            var avPolicies = new FeaturesDataAccess().GetAVScannerPolicyPacketCDLP(FeatureType.AntiVirusFeature);
            var webShieldPolicies = GetWebShieldSettings();

            if (avPolicies.Result != Protocol.Result.Succeeded || webShieldPolicies.Result != Protocol.Result.Succeeded)
            {
                throw new Exception("Failed to retrieve settings");
            }

            // This must be assigned before radSettingsCustom_Checked below. Setting that property
            // to true runs the handler, which draws from _currentPolicies, so assigning later
            // would draw the previous packet, or null on the first load.
            _currentPolicies = avPolicies;

            chkEnableRT_Checked = avPolicies.scanSettings.RealTimeShieldsEnabled;
            chkEnableWebShield_Checked = webShieldPolicies.IsEnabled;

            // If the mode was already custom, the setter raises no notification and the handler
            // does not redraw. The explicit DrawCustomSettings call below covers that case and
            // recommended mode.
            radSettingsCustom_Checked = avPolicies.SettingsSliderMode == SettingsSliderMode.Custom;
            radSettingsRecommended_Checked = !radSettingsCustom_Checked;

            // Runs in both modes, so the custom fields hold server values even under recommended.
            // When the radio changes to custom, the same packet is drawn twice with the same
            // result.
            DrawCustomSettings(avPolicies);
        }

        /// <summary>
        /// Copies the custom-mode fields from the packet's scanSettings, shields and heuristics
        /// sections into their bound properties; each change also reaches the PropertyChanged
        /// handler.
        /// </summary>
        private void DrawCustomSettings(AVScannerPolicyPacketCDLP policies)
        {           
            // Three of the four branches produce 0; only AskUser produces 2.
            switch (policies.scanSettings.DetectAction)
            {
                case ScanDetectionAction.DetectionActionUnknown:
                    comboDetectionAction_Value = 0;
                    break;
                case ScanDetectionAction.DetectionActionRemediate:
                    comboDetectionAction_Value = 0;
                    break;
                case ScanDetectionAction.DetectionActionAskUser:
                    comboDetectionAction_Value = 2;
                    break;
                default:
                    comboDetectionAction_Value = 0;
                    break;
            }

            comboDeleteQuarantineItemsOlderThan_Value = policies.scanSettings.QuarantineExpirationWeeks;
            chkArchived_Checked = policies.scanSettings.ScanArchivedFiles;
            chkRemovable_Checked = policies.scanSettings.EnableRemovableDriveScan;
            chkDetectPotentials_Checked = policies.scanSettings.DetectPotentiallyUnwantedApps;
            chkAllowSubmissions_Checked = policies.scanSettings.AllowFilesSubmissionForThreatResearch;
            chkCheckWhenModified_Checked = policies.shields.CheckFilesForThreatsWhenChanged;
            chkPreventHosts_Checked = policies.shields.PreventModifyHOSTsFile;
            chkHeuristics_Checked = policies.heuristics.Enabled;
        }

        /// <summary>
        /// Saves the antivirus and web-shield settings as two independent writes and shows the
        /// saved label only when both succeed.
        /// </summary>
        internal void SaveDA()
        {
            var featuresDataAccess = new FeaturesDataAccess();

            // Fetches a fresh packet instead of reusing _currentPolicies. Fields this page does
            // not show keep the values the server holds now, and only the fields listed below are
            // overwritten.
            var policies = featuresDataAccess.GetAVScannerPolicyPacketCDLP(FeatureType.AntiVirusFeature);
            var webShieldPolicies = GetWebShieldSettings();

            if (policies.Result != Protocol.Result.Succeeded || webShieldPolicies.Result != Protocol.Result.Succeeded)
            {
                throw new Exception("Failed to retrieve settings");
            }

            // These three values are written in both modes.
            policies.scanSettings.RealTimeShieldsEnabled = chkEnableRT_Checked;
            webShieldPolicies.IsEnabled = chkEnableWebShield_Checked;

            policies.SettingsSliderMode = radSettingsCustom_Checked
                ? SettingsSliderMode.Custom
                : SettingsSliderMode.Recommended;

            // In recommended mode the custom fields stay as fetched, so edits made on the custom
            // panel are saved only while custom is selected.
            if (radSettingsCustom_Checked)
            {
                policies.scanSettings.DetectAction = comboDetectionAction_Value == 0 ? ScanDetectionAction.DetectionActionRemediate : ScanDetectionAction.DetectionActionAskUser;
                policies.scanSettings.QuarantineExpirationWeeks = comboDeleteQuarantineItemsOlderThan_Value;
                policies.scanSettings.ScanArchivedFiles = chkArchived_Checked;
                policies.scanSettings.EnableRemovableDriveScan = chkRemovable_Checked;
                policies.scanSettings.DetectPotentiallyUnwantedApps = chkDetectPotentials_Checked;
                policies.scanSettings.AllowFilesSubmissionForThreatResearch = chkAllowSubmissions_Checked;
                policies.shields.CheckFilesForThreatsWhenChanged = chkCheckWhenModified_Checked;
                policies.shields.PreventModifyHOSTsFile = chkPreventHosts_Checked;
                policies.heuristics.Enabled = chkHeuristics_Checked;
            }

            // Each packet is sent as a one-element list holding its JSON, under its own feature
            // type. The writes are independent, so the first can succeed while the second fails.
            var avResult = featuresDataAccess.SetPolicies(FeatureType.AntiVirusFeature,
                new List<string>
                {
                    policies.ToJson()
                });

            var webShieldResult = featuresDataAccess.SetPolicies(FeatureType.MalwarePluginFeature,
                new List<string>
                {
                    webShieldPolicies.ToJson()
                });

            // The non-short-circuit & is used, though both calls have already run at this point.
            // The label is shown only when both return true. After a partial failure the antivirus
            // write stays in place and the label stays hidden.
            if (avResult & webShieldResult)
            {
                lblChangesSaved_Show = true;
            }
        }

        /// <summary>
        /// Shows the read-only warning and installs a response command that captures the
        /// detection-action value to restore if the user declines.
        /// </summary>
        private void PromptReadOnlyWaraning(int oldValue)
        {
            pnlReadOnlyWarning_Visible = true;
            btnReadOnlyWarningResponse = new RelayCommand<string>(res =>
            {
                // bool.Parse accepts "true" or "false" in any case, with surrounding whitespace,
                // and throws FormatException for any other string. A false response restores
                // oldValue, and that change also hides the saved label through the handler.
                if (!bool.Parse(res))
                {
                    comboDetectionAction_Value = oldValue;
                }
                pnlReadOnlyWarning_Visible = false;
            });
        }

        /// <summary>
        /// Last packet loaded by GetDA; the PropertyChanged handler redraws from it when the custom
        /// radio is selected.
        /// </summary>
        private AVScannerPolicyPacketCDLP _currentPolicies;

        /// <summary>
        /// Returns the web-shield global settings packet, or null when the server returns no
        /// string, when the fetch throws, or when parsing throws; both exceptions are logged.
        /// </summary>
        private malwarePluginGlobalSettingsPolicyPacket GetWebShieldSettings()
        {
            string policy;
            try
            {
                // Requests only the global-settings subtype and keeps the first returned string.
                policy =
                    new FeaturesDataAccess().GetPolicies(FeatureType.MalwarePluginFeature, new List<string>()
                        {
                            Protocol.MalwarePlugin.SubTypeGlobalSett
                        }
                    ).FirstOrDefault();
                if (policy == null)
                {               
                    return null;
                }
            }

            catch (Exception ex)
            {
                Logger.Instance.Error("Failed to get policies", ex);
                return null;
            }


            // Kept in its own try block so the log message tells a parse failure apart from a
            // fetch failure.
            try
            {
                return new malwarePluginGlobalSettingsPolicyPacket(policy);
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Failed to create packet from policies", e);
                return null;
            }
        }
    }
    #region Commands

    /// <summary>
    /// Forwards to ShowCustomSettings. This command and the other plain ICommand classes below
    /// share one shape: they hold the view model and forward Execute to one of its internal
    /// methods.
    /// </summary>
    public class ThreatSettingsCustomSettingsCommand : ICommand
    {
        private readonly ThreatSettingsVM vm;

        public ThreatSettingsCustomSettingsCommand(ThreatSettingsVM _obj)
        {
            vm = _obj;
        }

        /// <summary>
        /// Handlers are discarded and the event is never raised, so a bound control has no signal
        /// to re-query CanExecute, which always returns true.
        /// </summary>
        event EventHandler ICommand.CanExecuteChanged
        {
            add { }
            remove { }
        }

        bool ICommand.CanExecute(object parameter)
        {
            return true;
        }

        void ICommand.Execute(object parameter)
        {
            vm.ShowCustomSettings();
        }
    }

    /// <summary>
    /// Forwards to BackFromCustomSettings, which returns to the regular panel.
    /// </summary>
    public class ThreatSettingsBackFromCustomSettingsCommand : ICommand
    {
        private readonly ThreatSettingsVM vm;

        public ThreatSettingsBackFromCustomSettingsCommand(ThreatSettingsVM _obj)
        {
            vm = _obj;
        }

        event EventHandler ICommand.CanExecuteChanged
        {
            add { }
            remove { }
        }

        bool ICommand.CanExecute(object parameter)
        {
            return true;
        }

        void ICommand.Execute(object parameter)
        {
            vm.BackFromCustomSettings();
        }
    }

    /// <summary>
    /// Runs SaveDA through BaseCommand's ExecuteWithAuthorization override, not through a plain
    /// Execute.
    /// </summary>
    public class ThreatSettingsSaveCommand : BaseCommand
    {
        private readonly ThreatSettingsVM vm;

        public ThreatSettingsSaveCommand(ThreatSettingsVM _obj)
        {
            vm = _obj;
        }

        public override void ExecuteWithAuthorization(object parameter)
        {
            vm.SaveDA();
        }
    }

    /// <summary>
    /// Forwards to Cancel, which hides the label and reloads from the server.
    /// </summary>
    public class ThreatSettingsCancelCommand : ICommand
    {
        private readonly ThreatSettingsVM vm;

        public ThreatSettingsCancelCommand(ThreatSettingsVM _obj)
        {
            vm = _obj;
        }

        event EventHandler ICommand.CanExecuteChanged
        {
            add { }
            remove { }
        }

        bool ICommand.CanExecute(object parameter)
        {
            return true;
        }

        void ICommand.Execute(object parameter)
        {
            vm.Cancel();
        }
    }

    /// <summary>
    /// Goes through CustomSettingsSave, which calls SaveDA, so a custom save writes the same two
    /// packets as a regular save.
    /// </summary>
    public class ThreatSettingsCustomSettingsSaveCommand : BaseCommand
    {
        private readonly ThreatSettingsVM vm;

        public ThreatSettingsCustomSettingsSaveCommand(ThreatSettingsVM _obj)
        {
            vm = _obj;
        }

        public override void ExecuteWithAuthorization(object parameter)
        {
            vm.CustomSettingsSave();
        }
    }
    #endregion
}
