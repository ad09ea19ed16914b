/*
 * Runs the setup wizard's welcome screen as a bindable view model: each property stores its value
 * and raises NotifyPropertyChanged only when the value changes, and the many *_Visible flags pick
 * which panel the view shows. PrepareToShow clears the panels (unless a language switch is under
 * way) and calls ApplyAssets, which copies the shared InteractivityVM.Instance state into these
 * properties: SetupAssets, saved SetupSettings, and activation and seat-count data. The command
 * objects built in the constructor get this instance and call back into its internal methods.
 * Those methods move between panels by calling ResetPanels and then turning on a single panel.
 * Install and ConfirmVerification finish by passing the list built by GetSettings to
 * InteractivityVM.Instance.WelcomePage_Complete, and a language pick passes that same list to
 * WelcomePage_LanguageChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Jalvivik.Setup.VM.Controls;
using static Jalvivik.ObjectModule.CloudEvents.Events;
using System.Collections.ObjectModel;
using Jalvivik.ObjectModule.Setup;
using System.IO;
using Jalvivik.Common;
using Jalvivik.ObjectModule;
using Jalvivik.Gateway.Events2;

namespace Jalvivik.Setup.VM
{
    public class WelcomePageVM : BaseVM
    {
        #region Properties
        #region Images
        private string _imgBrand_Source;
        /// <summary>
        /// Brand image path, taken from setupAssets.CompanyLogoPath each time ApplyAssets runs.
        /// </summary>
        public string imgBrand_Source
        {
            get
            {
                return _imgBrand_Source;
            }
            set
            {
                // The inequality check means that assigning the current value raises no change
                // event; for strings it compares contents, so an equal but separate string is
                // silent too. Every property below follows this pattern.
                if (value != _imgBrand_Source)
                {
                    _imgBrand_Source = value;
                    NotifyPropertyChanged("imgBrand_Source");
                }
            }
        }
        private string _imgProductHeader_Source;
        /// <summary>
        /// Header logo path, taken from ProductLogoHeaderPath in ApplyAssets; the footer property
        /// below comes from ProductLogoFooterPath.
        /// </summary>
        public string imgProductHeader_Source
        {
            get
            {
                return _imgProductHeader_Source;
            }
            set
            {
                if (value != _imgProductHeader_Source)
                {
                    _imgProductHeader_Source = value;
                    NotifyPropertyChanged("imgProductHeader_Source");
                }
            }
        }
        private string _imgProductFooter_Source;
        public string imgProductFooter_Source
        {
            get
            {
                return _imgProductFooter_Source;
            }
            set
            {
                if (value != _imgProductFooter_Source)
                {
                    _imgProductFooter_Source = value;
                    NotifyPropertyChanged("imgProductFooter_Source");
                }
            }
        }
        #endregion
        #region pnlActivationCode
        private bool _pnlActivationCode_Visible;
        /// <summary>
        /// ApplyAssets turns this on only when the assets enable ShowActivationCode and
        /// InteractivityVM reports no auto-activation attempt message; EnterNewCodeExecute forces
        /// it on so a replacement code can be typed.
        /// </summary>
        public bool pnlActivationCode_Visible
        {
            get
            {
                return _pnlActivationCode_Visible;
            }
            set
            {
                if (value != _pnlActivationCode_Visible)
                {
                    _pnlActivationCode_Visible = value;
                    NotifyPropertyChanged("pnlActivationCode_Visible");
                }
            }
        }
        private bool _btnProxySettings_Visible;
        /// <summary>
        /// Follows setupAssets.ShowProxyConfig; the button leads to the proxy panel through
        /// ProxySettings.
        /// </summary>
        public bool btnProxySettings_Visible
        {
            get
            {
                return _btnProxySettings_Visible;
            }
            set
            {
                if (value != _btnProxySettings_Visible)
                {
                    _btnProxySettings_Visible = value;
                    NotifyPropertyChanged("btnProxySettings_Visible");
                }
            }
        }
        #endregion
        #region pnlApplyingSettings
        private bool _pnlApplyingSettings_Visible;
        public bool pnlApplyingSettings_Visible
        {
            get
            {
                return _pnlApplyingSettings_Visible;
            }
            set
            {
                if (value != _pnlApplyingSettings_Visible)
                {
                    _pnlApplyingSettings_Visible = value;
                    NotifyPropertyChanged("pnlApplyingSettings_Visible");
                }
            }
        }
        #endregion
        #region pnlWelcomePage

        private bool _pnlWelcomePage_Visible;
        /// <summary>
        /// The main welcome panel. ResetPanels clears it and each caller turns it back on;
        /// PrepareToShow hides it again whenever the seat-count panel is up after ApplyAssets.
        /// </summary>
        public bool pnlWelcomePage_Visible
        {
            get
            {
                return _pnlWelcomePage_Visible;
            }
            set
            {
                if (value != _pnlWelcomePage_Visible)
                {
                    _pnlWelcomePage_Visible = value;
                    NotifyPropertyChanged("pnlWelcomePage_Visible");
                }
            }
        }
        #endregion
        #region Seat Count Panel
        private bool _pnlSeatCount_Visible;
        /// <summary>
        /// Mirrors InteractivityVM.Instance.Activation_SeatCount after ApplyAssets. While it is
        /// true, PrepareToShow hides the welcome panel and Install logs a retry event first.
        /// ResetPanels and EnterNewCodeExecute clear it.
        /// </summary>
        public bool pnlSeatCount_Visible
        {
            get
            {
                return _pnlSeatCount_Visible;
            }
            set
            {
                if (value != _pnlSeatCount_Visible)
                {
                    _pnlSeatCount_Visible = value;
                    NotifyPropertyChanged("pnlSeatCount_Visible");
                }
            }
        }
        private string _btnOpenUrl_Add;
        /// <summary>
        /// URL opened by OpenUrl("Add"); when it is null or empty that call opens nothing and logs
        /// nothing.
        /// </summary>
        public string btnOpenUrl_Add
        {
            get
            {
                return _btnOpenUrl_Add;
            }
            set
            {
                if (value != _btnOpenUrl_Add)
                {
                    _btnOpenUrl_Add = value;
                    NotifyPropertyChanged("btnOpenUrl_Add");
                }
            }
        }
        private string _btnOpenUrl_Manage;
        /// <summary>
        /// URL opened by OpenUrl("Manage"); when it is null or empty that call opens nothing and
        /// logs nothing.
        /// </summary>
        public string btnOpenUrl_Manage
        {
            get
            {
                return _btnOpenUrl_Manage;
            }
            set
            {
                if (value != _btnOpenUrl_Manage)
                {
                    _btnOpenUrl_Manage = value;
                    NotifyPropertyChanged("btnOpenUrl_Manage");
                }
            }
        }
        #endregion
        #region pnlEula
        private bool _pnlEula_Visible;
        /// <summary>
        /// In-app EULA panel, which ShowEula turns on only when the EULA text is not a web address.
        /// </summary>
        public bool pnlEula_Visible
        {
            get
            {
                return _pnlEula_Visible;
            }
            set
            {
                if (value != _pnlEula_Visible)
                {
                    _pnlEula_Visible = value;
                    NotifyPropertyChanged("pnlEula_Visible");
                }
            }
        }
        #endregion
        #region pnlCustomInstall
        private bool _pnlCustomInstallPage_Visible;
        /// <summary>
        /// Custom-install page for install setups. CustomInstall, BackFromChangeFolder and
        /// SelectFolder all return the view to it.
        /// </summary>
        public bool pnlCustomInstallPage_Visible
        {
            get
            {
                return _pnlCustomInstallPage_Visible;
            }
            set
            {
                if (value != _pnlCustomInstallPage_Visible)
                {
                    _pnlCustomInstallPage_Visible = value;
                    NotifyPropertyChanged("pnlCustomInstallPage_Visible");
                }
            }
        }
        #endregion
        #region _pnlCustomInstallBrowse
        private bool _pnlCustomInstallBrowse_Visible;
        /// <summary>
        /// Folder browse panel, reached only through ChangeFolder and left through SelectFolder or
        /// BackFromChangeFolder.
        /// </summary>
        public bool pnlCustomInstallBrowse_Visible
        {
            get
            {
                return _pnlCustomInstallBrowse_Visible;
            }
            set
            {
                if (value != _pnlCustomInstallBrowse_Visible)
                {
                    _pnlCustomInstallBrowse_Visible = value;
                    NotifyPropertyChanged("pnlCustomInstallBrowse_Visible");
                }
            }
        }
        #endregion
        #region pnlProxySettingsWSA
        private bool _pnlProxySettings_Visible;
        /// <summary>
        /// Proxy entry panel, opened by ProxySettings. Its fields feed GetProxySettings.
        /// </summary>
        public bool pnlProxySettings_Visible
        {
            get
            {
                return _pnlProxySettings_Visible;

            }
            set
            {
                if (value != _pnlProxySettings_Visible)
                {
                    _pnlProxySettings_Visible = value;
                    NotifyPropertyChanged("pnlProxySettings_Visible");
                }
            }
        }
        #endregion
        #region EULA

        private bool _pnlEulaHint_Visible;
        /// <summary>
        /// True when ApplyAssets ends with non-empty txtEula_Text, whether that text is a web
        /// address or the contents of a local file.
        /// </summary>
        public bool pnlEulaHint_Visible
        {
            get
            {
                return _pnlEulaHint_Visible;
            }
            set
            {
                if (value != _pnlEulaHint_Visible)
                {
                    _pnlEulaHint_Visible = value;
                    NotifyPropertyChanged("pnlEulaHint_Visible");
                }
            }
        }
        #endregion
        #region Update
        private bool _pnlUpdate_Visible;
        /// <summary>
        /// StartUpdate and FinishUpdate set this to the opposite of pnlControls_Visible, so the
        /// update area and the main controls swap places.
        /// </summary>
        public bool pnlUpdate_Visible
        {
            get
            {
                return _pnlUpdate_Visible;
            }
            set
            {
                if (value != _pnlUpdate_Visible)
                {
                    _pnlUpdate_Visible = value;
                    NotifyPropertyChanged("pnlUpdate_Visible");
                }
            }
        }

        /// <summary>
        /// Created once in the constructor; PrepareToShow calls Show(true) on it every time the
        /// page is shown.
        /// </summary>
        public UpdateControlVM vmUpdate { get; set; }
        #endregion
        #region pnlMainControls
        private bool _pnlControls_Visible;
        public bool pnlControls_Visible
        {
            get
            {
                return _pnlControls_Visible;
            }
            set
            {
                if (value != _pnlControls_Visible)
                {
                    _pnlControls_Visible = value;
                    NotifyPropertyChanged("pnlControls_Visible");
                }
            }
        }
        private bool _pnlUninstallControls_Visible;
        /// <summary>
        /// Set in ApplyAssets from SetupType: Uninstall turns these controls on and Install turns
        /// on the install set below. Any other type leaves both off.
        /// </summary>
        public bool pnlUninstallControls_Visible
        {
            get
            {
                return _pnlUninstallControls_Visible;
            }
            set
            {
                if (value != _pnlUninstallControls_Visible)
                {
                    _pnlUninstallControls_Visible = value;
                    NotifyPropertyChanged("pnlUninstallControls_Visible");
                }
            }
        }
        private bool _pnlInstallControls_Visible;
        public bool pnlInstallControls_Visible
        {
            get
            {
                return _pnlInstallControls_Visible;
            }
            set
            {
                if (value != _pnlInstallControls_Visible)
                {
                    _pnlInstallControls_Visible = value;
                    NotifyPropertyChanged("pnlInstallControls_Visible");
                }
            }
        }
        #endregion
        #region Verification
        private bool _pnlVerificationPage_Visible;
        /// <summary>
        /// Shown by Install when SetupVerification is present and enabled. After that,
        /// ConfirmVerification decides whether setup goes on or stops.
        /// </summary>
        public bool pnlVerificationPage_Visible
        {
            get
            {
                return _pnlVerificationPage_Visible;
            }
            set
            {
                if (value != _pnlVerificationPage_Visible)
                {
                    _pnlVerificationPage_Visible = value;
                    NotifyPropertyChanged("pnlVerificationPage_Visible");
                }
            }
        }

        private bool _pnlVerificationError_Visible;
        /// <summary>
        /// VerificationPage clears it when a session starts; ConfirmVerification sets it after a
        /// wrong answer that still leaves another try.
        /// </summary>
        public bool pnlVerificationError_Visible
        {
            get
            {
                return _pnlVerificationError_Visible;
            }
            set
            {
                if (value != _pnlVerificationError_Visible)
                {
                    _pnlVerificationError_Visible = value;
                    NotifyPropertyChanged("pnlVerificationError_Visible");
                }
            }
        }
        #endregion
        #region Custom Uninstall
        private bool _pnlCustomUninstall_Visible;
        /// <summary>
        /// Custom page for uninstall setups, chosen by CustomInstall when SetupType is Uninstall.
        /// </summary>
        public bool pnlCustomUninstall_Visible
        {
            get
            {
                return _pnlCustomUninstall_Visible;
            }
            set
            {
                if (value != _pnlCustomUninstall_Visible)
                {
                    _pnlCustomUninstall_Visible = value;
                    NotifyPropertyChanged("pnlCustomUninstall_Visible");
                }
            }
        }
        #endregion

        private bool _pnlAutoActivationFailed_Visible;
        /// <summary>
        /// Copies InteractivityVM.Instance.ShowAutoActivation_FailedMessage. ResetPanels does not
        /// touch it, so it keeps its state across panel changes.
        /// </summary>
        public bool PnlAutoActivationFailed_Visible
        {
            get
            {
                return _pnlAutoActivationFailed_Visible;
            }
            set
            {
                if (value != _pnlAutoActivationFailed_Visible)
                {
                    _pnlAutoActivationFailed_Visible = value;
                    NotifyPropertyChanged("PnlAutoActivationFailed_Visible");
                }
            }
        }

        #region chkCreateShortcut
        private bool _chkCreateShortcut_Visible;
        /// <summary>
        /// Follows setupAssets.ShowCreateDeskstopShurtcut, while the checked state below can come
        /// from a saved preference.
        /// </summary>
        public bool chkCreateShortcut_Visible
        {
            get
            {
                return _chkCreateShortcut_Visible;
            }
            set
            {
                if (value != _chkCreateShortcut_Visible)
                {
                    _chkCreateShortcut_Visible = value;
                    NotifyPropertyChanged("chkCreateShortcut_Visible");
                }
            }
        }
        #endregion
        #region TXT
        private string _lblTitle_Text;
        /// <summary>
        /// Title from setupAssets.WelcomeMsgKey. The message below comes from WelcomeMsgValue.
        /// </summary>
        public string lblTitle_Text
        {
            get
            {
                return _lblTitle_Text;
            }
            set
            {
                if (value != _lblTitle_Text)
                {
                    _lblTitle_Text = value;
                    NotifyPropertyChanged("lblTitle_Text");
                }
            }
        }
        private string _lblMessage_Text;
        public string lblMessage_Text
        {
            get
            {
                return _lblMessage_Text;
            }
            set
            {
                if (value != _lblMessage_Text)
                {
                    _lblMessage_Text = value;
                    NotifyPropertyChanged("lblMessage_Text");
                }
            }
        }
        private string _lblVerificationMessage_Text;
        /// <summary>
        /// Backed by _lblVerificationTitle_Text, which is declared further down; VerificationPage
        /// fills it from SetupVerification.Title.
        /// </summary>
        public string lblVerificationTitle_Text
        {
            get
            {
                return _lblVerificationTitle_Text;
            }
            set
            {
                if (value != _lblVerificationTitle_Text)
                {
                    _lblVerificationTitle_Text = value;
                    NotifyPropertyChanged("lblVerificationTitle_Text");
                }
            }
        }

        private string _lblVerificationTitle_Text;
        /// <summary>
        /// Backed by _lblVerificationMessage_Text, which is declared above; VerificationPage fills
        /// it from SetupVerification.Message.
        /// </summary>
        public string lblVerificationMessage_Text
        {
            get
            {
                return _lblVerificationMessage_Text;
            }
            set
            {
                if (value != _lblVerificationMessage_Text)
                {
                    _lblVerificationMessage_Text = value;
                    NotifyPropertyChanged("lblVerificationMessage_Text");
                }
            }
        }
        private string _txtEula_Text;
        /// <summary>
        /// Holds either a web address (case-insensitive "http" prefix) or the full text of the EULA
        /// file. ShowEula uses the same prefix test to choose between opening a browser and showing
        /// the panel.
        /// </summary>
        public string txtEula_Text
        {
            get
            {
                return _txtEula_Text;
            }
            set
            {
                if (value != _txtEula_Text)
                {
                    _txtEula_Text = value;
                    NotifyPropertyChanged("txtEula_Text");
                }
            }
        }
        private string _txtFolder_Text;
        /// <summary>
        /// Install directory: a saved preference, else the assets' InstallationDirectory, and later
        /// any existing directory picked through SelectFolder. GetSettings sends it under
        /// SETUP_SETTINGS_INSTALLDIR_KEY.
        /// </summary>
        public string txtFolder_Text
        {
            get
            {
                return _txtFolder_Text;
            }
            set
            {
                if (value != _txtFolder_Text)
                {
                    _txtFolder_Text = value;
                    NotifyPropertyChanged("txtFolder_Text");
                }
            }
        }
        private bool _chkCreateShortcut_Checked;
        /// <summary>
        /// GetSettings sends this as bool.ToString, that is "True" or "False", under
        /// SETUP_SETTINGS_CREATESHORTCUT_KEY. ApplyAssets reads that form back with bool.Parse.
        /// </summary>
        public bool chkCreateShortcut_Checked
        {
            get
            {
                return _chkCreateShortcut_Checked;
            }
            set
            {
                if (value != _chkCreateShortcut_Checked)
                {
                    _chkCreateShortcut_Checked = value;
                    NotifyPropertyChanged("chkCreateShortcut_Checked");
                }
            }
        }
        private ObservableCollection<string> _filePaths;
        /// <summary>
        /// SelectFolder reads only the first entry of this collection; any further paths are
        /// ignored.
        /// </summary>
        public ObservableCollection<string> filePaths
        {
            get
            {
                return _filePaths;
            }
            set
            {
                if (value != _filePaths)
                {
                    _filePaths = value;
                    NotifyPropertyChanged("filePaths");
                }
            }
        }
        #endregion
        #region pnlSupport
        private bool _pnlSupport_Visible;
        /// <summary>
        /// True only for uninstall setups, as set in ApplyAssets.
        /// </summary>
        public bool pnlSupport_Visible
        {
            get
            {
                return _pnlSupport_Visible;
            }
            set
            {
                if (value != _pnlSupport_Visible)
                {
                    _pnlSupport_Visible = value;
                    NotifyPropertyChanged("pnlSupport_Visible");
                }
            }
        }
        /// <summary>
        /// Error message to be displayed on the panel
        /// </summary>
        private string _lblError_Text;
        public string lblError_Text
        {
            get
            {
                return _lblError_Text;
            }
            set
            {
                if (value != _lblError_Text)
                {
                    _lblError_Text = value;
                    NotifyPropertyChanged("lblError_Text");
                }
            }
        }
        /// <summary>
        /// Control the error message visibility
        /// </summary>
        private bool _lblError_Visible;
        /// <summary>
        /// Install hides the error label before it proceeds. SelectFolder also hides it once an
        /// existing directory is accepted.
        /// </summary>
        public bool lblError_Visible
        {
            get
            {
                return _lblError_Visible;
            }
            set
            {
                if (value != _lblError_Visible)
                {
                    _lblError_Visible = value;
                    NotifyPropertyChanged("lblError_Visible");
                }
            }
        }

        private string _lblSupportPhone_Text;
        /// <summary>
        /// Filled from SupportPageCDLP.GeneralHelp.Name in ApplyAssets.
        /// </summary>
        public string lblSupportPhone_Text
        {
            get
            {
                return _lblSupportPhone_Text;
            }
            set
            {
                if (value != _lblSupportPhone_Text)
                {
                    _lblSupportPhone_Text = value;
                    NotifyPropertyChanged("lblSupportPhone_Text");
                }
            }
        }

        private string _lblSupportHours_Text;
        public string lblSupportHours_Text
        {
            get
            {
                return _lblSupportHours_Text;
            }
            set
            {
                if (value != _lblSupportHours_Text)
                {
                    _lblSupportHours_Text = value;
                    NotifyPropertyChanged("lblSupportHours_Text");
                }
            }
        }
        /// <summary>
        /// Support address from SupportPageCDLP.GeneralHelp.URL; SupportSite opens it only when it
        /// is non-empty.
        /// </summary>
        private string _supportSite;
        private VerificationQA _verificationQA;
        /// <summary>
        /// Backing fields for the auto-activation-failed links. Their public properties are in the
        /// AutoActivationFailed region.
        /// </summary>
        private string _lnkMyAccount_Uri;
        private string _lnkMyAccount_Text;
        private string _lnkEmail_Uri;
        private string _lnkEmail_Text;

        /// <summary>
        /// Holds the two operands as strings plus the user's Answer. ResetVerificationQuestion
        /// replaces the whole object, so one change notification moves the view to the new pair.
        /// </summary>
        public VerificationQA VerificationQA
        {
            get { return _verificationQA; }
            set
            {
                if (value != _verificationQA)
                {
                    _verificationQA = value;
                    NotifyPropertyChanged("VerificationQA");
                }
            }
        }
        #endregion
        #region ChangeLanguage

        /// <summary>
        /// this will display languages panel
        /// </summary>
        private bool _pnlChangeLanguage_Visible;
        /// <summary>
        /// True only when the assets allow the language drop-down and supply at least one language;
        /// otherwise ApplyAssets hides it.
        /// </summary>
        public bool pnlChangeLanguage_Visible
        {
            get
            {
                return _pnlChangeLanguage_Visible;
            }
            set
            {
                if (value != _pnlChangeLanguage_Visible)
                {
                    _pnlChangeLanguage_Visible = value;
                    NotifyPropertyChanged("pnlChangeLanguage_Visible");
                }
            }
        }


        private IEnumerable<SupportedLanguage> _lstSupportedLanguages;
        /// <summary>
        /// ApplyAssets builds this as a list from SupportedLanguges, mapping each key to
        /// LanguageCode and each value to LanguageDesc, in the dictionary's enumeration order.
        /// </summary>
        public IEnumerable<SupportedLanguage> lstSupportedLanguages
        {
            get
            {
                return _lstSupportedLanguages;
            }
            set
            {
                if (value != _lstSupportedLanguages)
                {
                    _lstSupportedLanguages = value;
                    NotifyPropertyChanged("lstSupportedLanguages");
                }
            }
        }

        private SupportedLanguage _selectedLanguage;
        /// <summary>
        /// The setter acts as the language-change trigger. ApplyAssets writes the backing field
        /// directly, so filling the list at load time does not count as a user change.
        /// </summary>
        public SupportedLanguage SelectedLanguage
        {
            get
            {
                return _selectedLanguage;
            }
            set
            {
                if (value != _selectedLanguage)
                {
                    // A null value is ignored, so clearing the selection keeps the previous
                    // language and calls nothing.
                    if (value != null)
                    {
                        _selectedLanguage = value;
                        NotifyPropertyChanged("SelectedLanguage");
                        // notify the intractivltyVM to Change Setup Assets to the new language and recall "PrepareToShow"
                        _languageChanged = true;
                        // GetSettings takes a snapshot of the current choices so they go along
                        // with the switch, and returns null if SetupAssets is not loaded. The flag
                        // set just above makes the next PrepareToShow skip ResetPanels.
                        InteractivityVM.Instance.WelcomePage_LanguageChanged(value.LanguageCode, GetSettings());
                    }
                }
            }
        }

        private bool _chkRestoreSettings_Checked;
        /// <summary>
        /// Starts from a saved SETUP_SETTINGS_RESTORE_KEY value, else RestoreProductDataSelected.
        /// GetSettings does not include it in either list.
        /// </summary>
        public bool chkRestoreSettings_Checked
        {
            get
            {
                return _chkRestoreSettings_Checked;
            }
            set
            {
                if (value != _chkRestoreSettings_Checked)
                {
                    _chkRestoreSettings_Checked = value;
                    NotifyPropertyChanged("chkRestoreSettings_Checked");
                }
            }
        }

        private bool _chkRestoreSettings_Visible;
        public bool chkRestoreSettings_Visible
        {
            get
            {
                return _chkRestoreSettings_Visible;
            }
            set
            {
                if (value != _chkRestoreSettings_Visible)
                {
                    _chkRestoreSettings_Visible = value;
                    NotifyPropertyChanged("chkRestoreSettings_Visible");
                }
            }
        }


        /// <summary>
        /// Raised by the SelectedLanguage setter and reset to false by the next PrepareToShow, so
        /// it covers exactly one show.
        /// </summary>
        private bool _languageChanged;

        private bool _chkKeepData_Visible;
        public bool chkKeepData_Visible
        {
            get
            {
                return _chkKeepData_Visible;
            }
            set
            {
                if (value != _chkKeepData_Visible)
                {
                    _chkKeepData_Visible = value;
                    NotifyPropertyChanged("chkKeepData_Visible");
                }
            }
        }

        private bool _chkKeepData_Checked;
        /// <summary>
        /// The only value GetSettings sends for uninstall setups, under
        /// SETUP_SETTINGS_KEEP_DATA_KEY. Its starting value is a saved preference, else
        /// BackupProductDataSelected.
        /// </summary>
        public bool chkKeepData_Checked
        {
            get
            {
                return _chkKeepData_Checked;
            }
            set
            {
                if (value != _chkKeepData_Checked)
                {
                    _chkKeepData_Checked = value;
                    NotifyPropertyChanged("chkKeepData_Checked");
                }
            }
        }

        private string _chkRestoreSettingsToolTip_Text;
        public string chkRestoreSettingsToolTip_Text
        {
            get
            {
                return _chkRestoreSettingsToolTip_Text;
            }
            set
            {
                if (value != _chkRestoreSettingsToolTip_Text)
                {
                    _chkRestoreSettingsToolTip_Text = value;
                    NotifyPropertyChanged("chkRestoreSettingsToolTip_Text");
                }
            }
        }

        private bool _chkRestoreSettingsToolTip_Visible;
        /// <summary>
        /// ApplyAssets makes this true exactly when the tooltip text from ProductDataToolTip is
        /// non-empty.
        /// </summary>
        public bool chkRestoreSettingsToolTip_Visible
        {
            get
            {
                return _chkRestoreSettingsToolTip_Visible;
            }
            set
            {
                if (value != _chkRestoreSettingsToolTip_Visible)
                {
                    _chkRestoreSettingsToolTip_Visible = value;
                    NotifyPropertyChanged("chkRestoreSettingsToolTip_Visible");
                }
            }
        }

        #endregion

        #region ActivationCode
        private string _txtActivationCode1_Text;
        /// <summary>
        /// GetSettings joins the five code boxes in order 1 to 5 with no separator, e.g. "ABCD",
        /// "EFGH", "1234", "5678", "WXYZ" gives "ABCDEFGH12345678WXYZ". A null box adds nothing,
        /// because string concatenation treats null as empty.
        /// </summary>
        public string txtActivationCode1_Text
        {
            get
            {
                return _txtActivationCode1_Text;
            }
            set
            {
                if (value != _txtActivationCode1_Text)
                {
                    _txtActivationCode1_Text = value;
                    NotifyPropertyChanged("txtActivationCode1_Text");
                }
            }
        }
        private string _txtActivationCode2_Text;
        public string txtActivationCode2_Text
        {
            get
            {
                return _txtActivationCode2_Text;
            }
            set
            {
                if (value != _txtActivationCode2_Text)
                {
                    _txtActivationCode2_Text = value;
                    NotifyPropertyChanged("txtActivationCode2_Text");
                }
            }
        }
        private string _txtActivationCode3_Text;
        public string txtActivationCode3_Text
        {
            get
            {
                return _txtActivationCode3_Text;
            }
            set
            {
                if (value != _txtActivationCode3_Text)
                {
                    _txtActivationCode3_Text = value;
                    NotifyPropertyChanged("txtActivationCode3_Text");
                }
            }
        }
        private string _txtActivationCode4_Text;
        public string txtActivationCode4_Text
        {
            get
            {
                return _txtActivationCode4_Text;
            }
            set
            {
                if (value != _txtActivationCode4_Text)
                {
                    _txtActivationCode4_Text = value;
                    NotifyPropertyChanged("txtActivationCode4_Text");
                }
            }
        }
        private string _txtActivationCode5_Text;
        public string txtActivationCode5_Text
        {
            get
            {
                return _txtActivationCode5_Text;
            }
            set
            {
                if (value != _txtActivationCode5_Text)
                {
                    _txtActivationCode5_Text = value;
                    NotifyPropertyChanged("txtActivationCode5_Text");
                }
            }
        }

        #endregion

        #region ProxySettingsWSA
        /// <summary>
        /// The selected value in lstProxyType
        /// </summary>
        private string _lstProxtType_Value = "0";
        /// <summary>
        /// Starts as "0". GetProxySettings runs int.Parse on it and casts the result to
        /// ProxySettingsWSA.ProxyType, so it must hold an integer string.
        /// </summary>
        public string lstProxtType_Value
        {
            get
            {
                return _lstProxtType_Value;
            }
            set
            {
                if (value != _lstProxtType_Value)
                {
                    _lstProxtType_Value = value;
                    NotifyPropertyChanged("lstProxtType_Value");
                }
            }
        }
        /// <summary>
        /// The selected value in lstProxyAuthentication
        /// </summary>
        private string _lstProxtAuthentication_Value = "0";
        /// <summary>
        /// Starts as "0" and is parsed and cast the same way, to
        /// ProxySettingsWSA.AuthenticationType.
        /// </summary>
        public string lstProxtAuthentication_Value
        {
            get
            {
                return _lstProxtAuthentication_Value;
            }
            set
            {
                if (value != _lstProxtAuthentication_Value)
                {
                    _lstProxtAuthentication_Value = value;
                    NotifyPropertyChanged("lstProxtAuthentication_Value");
                }
            }
        }
        /// <summary>
        /// Text inside txtProxyHost
        /// </summary>
        private string _txtProxyHost_Text;
        public string txtProxyHost_Text
        {
            get
            {
                return _txtProxyHost_Text;
            }
            set
            {
                if (value != _txtProxyHost_Text)
                {
                    _txtProxyHost_Text = value;
                    NotifyPropertyChanged("txtProxyHost_Text");
                }
            }
        }
        /// <summary>
        /// Text inside txtProxyPort
        /// </summary>
        private string _txtProxyPort_Text;
        /// <summary>
        /// GetProxySettings reads this with int.TryParse. Empty or non-numeric text gives port 0,
        /// because TryParse sets its out value to 0 when it fails.
        /// </summary>
        public string txtProxyPort_Text
        {
            get
            {
                return _txtProxyPort_Text;
            }
            set
            {
                if (value != _txtProxyPort_Text)
                {
                    _txtProxyPort_Text = value;
                    NotifyPropertyChanged("txtProxyPort_Text");
                }
            }
        }
        /// <summary>
        /// Text inside txtProxyUsername
        /// </summary>
        private string _txtProxyUsername_Text;
        public string txtProxyUsername_Text
        {
            get
            {
                return _txtProxyUsername_Text;
            }
            set
            {
                if (value != _txtProxyUsername_Text)
                {
                    _txtProxyUsername_Text = value;
                    NotifyPropertyChanged("txtProxyUsername_Text");
                }
            }
        }
        /// <summary>
        /// Text inside txtProxyPassword
        /// </summary>
        private string _txtProxyPassword_Text;
        public string txtProxyPassword_Text
        {
            get
            {
                return _txtProxyPassword_Text;
            }
            set
            {
                if (value != _txtProxyPassword_Text)
                {
                    _txtProxyPassword_Text = value;
                    NotifyPropertyChanged("txtProxyPassword_Text");
                }
            }
        }

        private string _activationCode;

        /// <summary>
        /// Copied from InteractivityVM.Instance.ActivationCode in ApplyAssets and set to empty by
        /// EnterNewCodeExecute. GetSettings builds the code from the five boxes, not from this
        /// property.
        /// </summary>
        public string ActivationCode
        {
            get { return _activationCode; }
            set
            {
                if (value != _activationCode)
                {
                    _activationCode = value;
                    NotifyPropertyChanged("ActivationCode");
                }
            }
        }

        #endregion
        #region CustomInstall
        private bool _btnCustomInstall_Visible;
        /// <summary>
        /// Follows setupAssets.ShowCustomSettings and gates the route into CustomInstall.
        /// </summary>
        public bool btnCustomInstall_Visible
        {
            get
            {
                return _btnCustomInstall_Visible;
            }
            set
            {
                if (value != _btnCustomInstall_Visible)
                {
                    _btnCustomInstall_Visible = value;
                    NotifyPropertyChanged("btnCustomInstall_Visible");
                }
            }
        }

        #endregion
        #region AutoActivationFailed
        /// <summary>
        /// This and the three link properties below are set in ApplyAssets from
        /// AutoActivationErrorProperties, and become null when that object is missing.
        /// </summary>
        public string LnkMyAccount_Uri
        {
            get
            {
                return _lnkMyAccount_Uri;
            }
            set
            {
                if (value != _lnkMyAccount_Uri)
                {
                    _lnkMyAccount_Uri = value;
                    NotifyPropertyChanged("LnkMyAccount_Uri");
                }
            }
        }

        public string LnkMyAccount_Text
        {
            get
            {
                return _lnkMyAccount_Text;
            }
            set
            {
                if (value != _lnkMyAccount_Text)
                {
                    _lnkMyAccount_Text = value;
                    NotifyPropertyChanged("LnkMyAccount_Text");
                }
            }
        }
        public string LnkEmail_Uri
        {
            get
            {
                return _lnkEmail_Uri;
            }
            set
            {
                if (value != _lnkEmail_Uri)
                {
                    _lnkEmail_Uri = value;
                    NotifyPropertyChanged("LnkEmail_Uri");
                }
            }
        }
        public string LnkEmail_Text
        {
            get
            {
                return _lnkEmail_Text;
            }
            set
            {
                if (value != _lnkEmail_Text)
                {
                    _lnkEmail_Text = value;
                    NotifyPropertyChanged("LnkEmail_Text");
                }
            }
        }
        #endregion
        #endregion
        #region Commands
        /// <summary>
        /// Each command field is readonly and assigned once in the constructor with this instance,
        /// so the view binds to a fixed command object for the page's lifetime.
        /// </summary>
        private readonly ICommand _btnEula_Click;
        public ICommand btnEula_Click
        {
            get { return _btnEula_Click; }
        }

        private readonly ICommand _btnBackFromEula_Click;
        public ICommand btnBackFromEula_Click
        {
            get { return _btnBackFromEula_Click; }
        }

        private readonly ICommand _btnCustomInstall_Click;
        public ICommand btnCustomInstall_Click
        {
            get { return _btnCustomInstall_Click; }
        }

        private readonly ICommand _btnChageFolder_Click;
        public ICommand btnChageFolder_Click
        {
            get { return _btnChageFolder_Click; }
        }

        private readonly ICommand _btnBackFromChangeFolder_Click;
        public ICommand btnBackFromChangeFolder_Click
        {
            get { return _btnBackFromChangeFolder_Click; }
        }

        private readonly ICommand _btnSelectFolder_Click;
        public ICommand btnSelectFolder_Click
        {
            get { return _btnSelectFolder_Click; }
        }

        private readonly ICommand _btnInstall_Click;
        public ICommand btnInstall_Click
        {
            get { return _btnInstall_Click; }
        }

        private readonly ICommand _btnSupportEmail_Click;
        public ICommand btnSupportEmail_Click
        {
            get
            {
                return _btnSupportEmail_Click;
            }
        }

        private readonly ICommand _btnSupportSite_Click;
        public ICommand btnSupportSite_Click
        {
            get { return _btnSupportSite_Click; }
        }

        private readonly ICommand _btnConfirmVerification_Click;
        public ICommand btnConfirmVerification_Click
        {
            get { return _btnConfirmVerification_Click; }
        }

        private readonly ICommand _btnGetNewVerificationQuestion;
        public ICommand btnGetNewVerificationQuestion
        {
            get { return _btnGetNewVerificationQuestion; }
        }

        private readonly ICommand _btnProxySettings_Click;
        public ICommand btnProxySettings_Click
        {
            get { return _btnProxySettings_Click; }
        }

        private readonly ICommand _btnEnterNewCode_Click;
        public ICommand btnEnterNewCode_Click
        {
            get { return _btnEnterNewCode_Click; }
        }

        private readonly ICommand _btnOpenUrl_Click;
        public ICommand btnOpenUrl_Click
        {
            get { return _btnOpenUrl_Click; }
        }

        private readonly ICommand _btnCancel_Click;

        public ICommand btnCancel_Click
        {
            get { return _btnCancel_Click; }
        }




        #endregion
        #region Methods

        /// <summary>
        /// Counts answers submitted in the current verification session. VerificationPage resets it
        /// to 0 and ConfirmVerification adds one before each check; the third failure ends
        /// verification.
        /// </summary>
        private int verificationTrys = 0; // count verification attempts if wrong we add 1 to this counter, 

        /// <summary>
        /// Builds the update sub-view model and every command, then shows only the welcome panel
        /// among the five flags set here; all other flags keep their default false until
        /// ApplyAssets runs.
        /// </summary>
        public WelcomePageVM()
        {

            vmUpdate = new UpdateControlVM();

            _btnEula_Click = new WelcomePageShowEulaCommand(this);
            _btnBackFromEula_Click = new WelcomePageBackFromEulaCommand(this);
            _btnCustomInstall_Click = new WelcomePageCustomInstallCommand(this);
            _btnChageFolder_Click = new WelcomePageChangeFolderCommand(this);
            _btnBackFromChangeFolder_Click = new WelcomePageBackFromChangeFolderCommand(this);
            _btnSelectFolder_Click = new WelcomePageSelectFolderCommand(this);
            _btnInstall_Click = new WelcomePageInstallCommand(this);

            _btnSupportEmail_Click = new WelcomePageSupportEmailCommand(this);
            _btnSupportSite_Click = new WelcomePageSupportSiteCommand(this);

            _btnConfirmVerification_Click = new WelcomePageConfirmVerificationCommand(this);
            _btnGetNewVerificationQuestion = new WelcomePageResetVerificationCommand(this);

            _btnProxySettings_Click = new WelcomePageProxySettingsCommand(this);

            _btnEnterNewCode_Click = new WelcomePageEnterNewCodeCommand(this);

            _btnOpenUrl_Click = new WelcomePageOpenUrlCommand(this);

            _btnCancel_Click = new WelcomePageCancelCommand(this);

            pnlWelcomePage_Visible = true;
            pnlCustomInstallBrowse_Visible = false;
            pnlCustomInstallPage_Visible = false;
            pnlEula_Visible = false;
            pnlProxySettings_Visible = false;
        }
        /// <summary>
        /// Called each time the page is displayed. The order is: optional reset, update control,
        /// asset load, and then the seat-count check.
        /// </summary>
        public override void PrepareToShow()
        {
            if (_languageChanged == false)
            {
                //we display settings only the first time, otherwise we preserv user changes
                //if the user pressed change language then we must skip the welcome page initialization
                ResetPanels();
                pnlWelcomePage_Visible = true;
            }

            // Clearing the flag here means only the first show after a language switch keeps the
            // panels; later shows reset them again.
            _languageChanged = false;
            vmUpdate.Show(true);
            // ApplyAssets runs after the reset on every show, so text, images and visibility rules
            // are reloaded from the current SetupAssets, including the new language after a
            // switch.
            ApplyAssets();
            // This is checked after ApplyAssets because that is where pnlSeatCount_Visible gets
            // its value; ResetPanels cleared it only moments before.
            if (pnlSeatCount_Visible)
            {
                pnlWelcomePage_Visible = false;
            }
        }
        /// <summary>
        /// StartUpdate and FinishUpdate only swap the main controls and the update area; neither
        /// calls ResetPanels, so the current panel stays selected underneath.
        /// </summary>
        public void StartUpdate()
        {
            pnlControls_Visible = false;
            pnlUpdate_Visible = true;
        }
        public void FinishUpdate()
        {
            pnlControls_Visible = true;
            pnlUpdate_Visible = false;

        }
        /// <summary>
        /// Logs a UserClickedViewEULA event, then either opens the EULA address and leaves the
        /// panels as they are, or switches to the in-app EULA panel.
        /// </summary>
        internal void ShowEula()
        {
            SetupAssests setupAssets = InteractivityVM.Instance.SetupAssets;

            EventsMgr2.SubmitSetupEvent(EventComponentID.Setup, EventFeatureID.Install,
               SetupEvent.UserClickedViewEULA.ToString(), setupAssets.ProductName,
               setupAssets.SelectedLang, false, false,
               -1);
            //display license page
            if (txtEula_Text.ToLower().StartsWith("http"))
            {
                // The ToLower prefix test matches the one in ApplyAssets, so an address written
                // with upper-case "HTTP" is opened in the browser as well.
                Jalvivik.Common.CommonHelper.OpenURLAsLoggedUser(txtEula_Text);
            }
            else
            {
                ResetPanels();
                pnlEula_Visible = true;
            }
        }
        /// <summary>
        /// Returns to the welcome panel through ResetPanels, which also hides the seat-count panel
        /// if it was showing.
        /// </summary>
        internal void BackFromEula()
        {
            ResetPanels();
            pnlWelcomePage_Visible = true;
        }
        /// <summary>
        /// Logs an event and opens a panel, both chosen by SetupType: the custom-uninstall page for
        /// Uninstall, the custom-install page for any other type.
        /// </summary>
        internal void CustomInstall()
        {
            SetupAssests setupAssets = InteractivityVM.Instance.SetupAssets;

            if (setupAssets.SetupType == SetupType.Uninstall)
            {
                EventsMgr2.SubmitSetupEvent(EventComponentID.Setup, EventFeatureID.Uninstall,
               SetupEvent.UserClickedCustomUnInstall.ToString(), setupAssets.ProductName,
               setupAssets.SelectedLang, false, false,
               -1);
                ResetPanels();
                pnlCustomUninstall_Visible = true;
            }
            else
            {
                EventsMgr2.SubmitSetupEvent(EventComponentID.Setup, EventFeatureID.Install,
                    SetupEvent.UserClickedCustomInstall.ToString(), setupAssets.ProductName,
                    setupAssets.SelectedLang, false, false,
                    -1);
                ResetPanels();
                pnlCustomInstallPage_Visible = true;
            }
        }
        /// <summary>
        /// Opens the browse panel; txtFolder_Text does not change until SelectFolder accepts a
        /// path.
        /// </summary>
        internal void ChangeFolder()
        {
            ResetPanels();
            pnlCustomInstallBrowse_Visible = true;
        }
        internal void BackFromChangeFolder()
        {
            //Protection from loosing setup Assets
            if (InteractivityVM.Instance.SetupAssets == null)
            {
                // With no assets the method returns before ResetPanels, so the browse panel stays
                // on screen.
                return;
            }

            ResetPanels();
            pnlCustomInstallPage_Visible = true;
        }
        /// <summary>
        /// Only an existing directory replaces txtFolder_Text; an empty or missing path keeps the
        /// previous folder, and the view returns to the custom-install page in both cases.
        /// </summary>
        internal void SelectFolder()
        {
            // FirstOrDefault gives null for an empty collection, and the IsNullOrEmpty check below
            // catches that.
            string path = filePaths.FirstOrDefault();
            if (!String.IsNullOrEmpty(path) && Directory.Exists(path))
            {
                //refelct, save and display the folder
                txtFolder_Text = path;
                lblError_Visible = false;
            }
            //bring back custom panel
            ResetPanels();
            pnlCustomInstallPage_Visible = true;

        }
        /// <summary>
        /// Starts a verification session: resets the try counter, hides the error, copies the title
        /// and message, and draws the first question. Install calls it only after checking that
        /// SetupVerification is non-null.
        /// </summary>
        private void VerificationPage()
        {
            SetupAssests setupAssets = InteractivityVM.Instance.SetupAssets;

            if (setupAssets == null)
                return;

            //1- Show the Verifiocation page
            verificationTrys = 0;
            pnlVerificationError_Visible = false;
            lblVerificationTitle_Text = setupAssets.SetupVerification.Title;
            lblVerificationMessage_Text = setupAssets.SetupVerification.Message;
            ResetVerificationQuestion();

        }

        internal void ResetVerificationQuestion()
        {
            // when user press next we test
            // we need make some calc to determine Q & A :
            // determine 2 random numbers
            Random rm = new Random();
            // Random.Next(1, 5) excludes its upper bound, so each operand is 1 to 4 and the
            // expected sum is 2 to 8; for example "3" and "4" expect an Answer of 7.
            VerificationQA qa = new VerificationQA() { Question1 = rm.Next(1, 5).ToString(), Question2 = rm.Next(1, 5).ToString() };
            VerificationQA = qa;
        }
        /// <summary>
        /// User confirms the test amd will check the result?
        /// </summary>
        internal void ConfirmVerification()
        {
            // The counter rises before the check, so a correct answer also counts as a try, but
            // success returns before the limit is looked at.
            verificationTrys++;
            try
            {
                // Any failure to parse (an empty, null or non-numeric Answer) lands in the catch
                // and is handled like a wrong answer. Question1 "2" and Question2 "3" accept "5";
                // "five" throws and counts as a failure.
                if (int.Parse(VerificationQA.Answer) == (int.Parse(VerificationQA.Question1) + int.Parse(VerificationQA.Question2)))
                {
                    // On success the settings are gathered now, not at the time Install was
                    // clicked.
                    InteractivityVM.Instance.WelcomePage_Complete(GetSettings());
                    return;
                }
            }
            catch
            {
                //text is not a number
            }
            // Traced: the first wrong answer makes the count 1 and the second makes it 2, and each
            // gets a new question plus the error panel. The third makes it 3 and hands over to
            // WelcomePage_FailedVerification.
            if (verificationTrys >= 3)
            {
                //send GEO notification and exit
                InteractivityVM.Instance.WelcomePage_FailedVerification();


            }
            else
            {
                //reset and show error message
                ResetVerificationQuestion();
                pnlVerificationError_Visible = true;
            }
        }

        /// <summary>
        /// Needs loaded assets. Logs a seat-count retry when that panel is up, then either goes
        /// through the verification page or completes at once with the current settings.
        /// </summary>
        internal void Install()
        {
            SetupAssests setupAssets = InteractivityVM.Instance.SetupAssets;
            if (setupAssets == null)
                return;

            if (pnlSeatCount_Visible)
            {
                try
                {
                    // Errors from event logging are swallowed so that they cannot stop the install
                    // from going on.
                    EventsMgr2.SubmitSetupEvent(EventComponentID.Setup, EventFeatureID.Install,
                                                SetupEvent.UserClickedSeatCountExceededRetry.ToString(), setupAssets.ProductName,
                                                setupAssets.SelectedLang,
                                                false, false, -1);
                }
                catch { }
            }


            lblError_Visible = false;
            // This list is used only on the direct path; the verification path builds a new one in
            // ConfirmVerification once the answer is correct.
            List<KeyValuePair<string, string>> settings = GetSettings();
            if (setupAssets.SetupVerification != null && setupAssets.SetupVerification.Enabled)
            {
                // ResetPanels does not touch pnlVerificationError_Visible, so the error flag
                // cleared by VerificationPage stays cleared once the panels switch.
                VerificationPage();
                ResetPanels();
                pnlVerificationPage_Visible = true;
            }
            else
            {
                InteractivityVM.Instance.WelcomePage_Complete(settings);
            }
        }
        /// <summary>
        /// Returns null without assets. Uninstall gets a single keep-data pair; any other SetupType
        /// gets four pairs, e.g. folder "C:\Apps\X", shortcut "True", the joined activation code
        /// and the proxy JSON. Boolean values are written as "True" or "False".
        /// </summary>
        private List<KeyValuePair<string, string>> GetSettings()
        {

            SetupAssests setupAssets = InteractivityVM.Instance.SetupAssets;
            if (setupAssets == null)
                return null;

            List<KeyValuePair<string, string>> lstSettings = null;
            if (setupAssets.SetupType == SetupType.Uninstall)
            {
                lstSettings = new List<KeyValuePair<string, string>>
                                  {
                                      new KeyValuePair<string, string>(
                                          InteractivityVM.SETUP_SETTINGS_KEEP_DATA_KEY,
                                          chkKeepData_Checked.ToString())
                                  };
            }
            else
            {
                //install
                List<KeyValuePair<string, string>> lstSettings2 = new List<KeyValuePair<string, string>>();
                lstSettings2.Add(new KeyValuePair<string, string>(InteractivityVM.SETUP_SETTINGS_INSTALLDIR_KEY, this.txtFolder_Text));
                lstSettings2.Add(new KeyValuePair<string, string>(InteractivityVM.SETUP_SETTINGS_CREATESHORTCUT_KEY, this.chkCreateShortcut_Checked.ToString()));
                lstSettings2.Add(new KeyValuePair<string, string>(InteractivityVM.SETUP_SETTINGS_ACTIVATION_CODE_KEY, this.txtActivationCode1_Text + this.txtActivationCode2_Text + this.txtActivationCode3_Text + this.txtActivationCode4_Text + this.txtActivationCode5_Text));
                // The whole ProxySettingsWSA object is stored as one JSON string value instead of
                // as separate pairs.
                lstSettings2.Add(new KeyValuePair<string, string>(InteractivityVM.SETUP_SETTINGS_PROXY_SETTINGS_KEY, SerializationHelper.ToJsonDocument(GetProxySettings())));
                lstSettings = lstSettings2;
            }

            return lstSettings;
        }

        /// <summary>
        /// Turns the proxy panel into a ProxySettingsWSA. The port text "8080" gives 8080 and ""
        /// gives 0; the two list values must be integer strings, or int.Parse throws here.
        /// </summary>
        private ProxySettingsWSA GetProxySettings()
        {
            int portValue = -1;
            int.TryParse(txtProxyPort_Text, out portValue);
            return new ProxySettingsWSA()
            {
                Type = (ProxySettingsWSA.ProxyType)int.Parse(lstProxtType_Value),
                AuthType = (ProxySettingsWSA.AuthenticationType)int.Parse(lstProxtAuthentication_Value),
                Server = txtProxyHost_Text,
                Port = portValue,
                UserName = txtProxyUsername_Text,
                Password = txtProxyPassword_Text
            };
        }

        /// <summary>
        /// Copies everything the page shows from SetupAssets and InteractivityVM, and then fills
        /// the user-editable fields from saved SetupSettings, using the asset defaults for anything
        /// not saved. It does nothing when SetupAssets is null.
        /// </summary>
        private void ApplyAssets()
        {
            //1- assets
            SetupAssests setupAssets = InteractivityVM.Instance.SetupAssets;
            if (setupAssets == null)
                return;

            // The language drop-down needs both the asset switch and a non-empty language list; if
            // either is missing the panel is hidden.
            if (setupAssets.ShowLangSelectionDropDown == false)
            {
                pnlChangeLanguage_Visible = false;
            }
            else
            {

                if (setupAssets.SupportedLanguges != null && setupAssets.SupportedLanguges.Count > 0)
                {
                    pnlChangeLanguage_Visible = true;

                    //Initializing the Supported languages drop down
                    lstSupportedLanguages = setupAssets.SupportedLanguges.Select(kv => new SupportedLanguage
                    {
                        LanguageCode = kv.Key,
                        LanguageDesc = kv.Value
                    }).ToList();

                    // This writes the field, not the property, so loading the list does not start
                    // a language change. It picks the entry matching SelectedLang, else the first
                    // one: with {"en","fr"} and SelectedLang "de", "en" is chosen.
                    this._selectedLanguage = lstSupportedLanguages.FirstOrDefault(l => object.Equals(l.LanguageCode, setupAssets.SelectedLang)) ?? lstSupportedLanguages.FirstOrDefault();
                    // Raised by hand because the field write above skips the notification in the
                    // setter.
                    NotifyPropertyChanged("SelectedLanguage");

                }
                else
                {
                    pnlChangeLanguage_Visible = false;

                }


            }

            // Activation and seat-count state comes from InteractivityVM, not from SetupAssets,
            // and is refreshed on every show.
            ActivationCode = InteractivityVM.Instance.ActivationCode;
            PnlAutoActivationFailed_Visible = InteractivityVM.Instance.ShowAutoActivation_FailedMessage;
            pnlSeatCount_Visible = InteractivityVM.Instance.Activation_SeatCount;
            btnOpenUrl_Add = InteractivityVM.Instance.Activation_SeatCount_URL_Add;
            btnOpenUrl_Manage = InteractivityVM.Instance.Activation_SeatCount_URL_Manage;

            // The seat-count dialog event is logged each time ApplyAssets finds the panel up,
            // which includes repeat shows; logging errors are swallowed.
            if (pnlSeatCount_Visible)
            {
                try
                {
                    EventsMgr2.SubmitSetupEvent(EventComponentID.Setup, EventFeatureID.Install,
                                                SetupEvent.SeatCountExceededDialogShown.ToString(), setupAssets.ProductName,
                                                setupAssets.SelectedLang,
                                                false, false, -1);
                }
                catch { }
            }

            // The null-conditional chain leaves all four link values null when
            // AutoActivationErrorProperties is missing; setupAssets is already known to be
            // non-null here.
            LnkEmail_Text = setupAssets?.AutoActivationErrorProperties?.EmailName;
            LnkEmail_Uri = setupAssets?.AutoActivationErrorProperties?.Email;
            LnkMyAccount_Text = setupAssets?.AutoActivationErrorProperties?.MyAccountName;
            LnkMyAccount_Uri = setupAssets?.AutoActivationErrorProperties?.MyAccountURL;

            //2- Images
            imgProductHeader_Source = setupAssets.ProductLogoHeaderPath;
            imgProductFooter_Source = setupAssets.ProductLogoFooterPath;
            lblTitle_Text = setupAssets.WelcomeMsgKey;
            lblMessage_Text = setupAssets.WelcomeMsgValue;
            //Apply such diferenet for install or unistal
            pnlInstallControls_Visible = setupAssets.SetupType == SetupType.Install;
            pnlUninstallControls_Visible = setupAssets.SetupType == SetupType.Uninstall;

            //Support and legacy stuff
            _supportSite = setupAssets.SupportPageCDLP.GeneralHelp.URL;
            // The GeneralHelp URL becomes the address used by SupportSite and its Name fills the
            // phone label; both are read without null checks on SupportPageCDLP or GeneralHelp.
            lblSupportPhone_Text = setupAssets.SupportPageCDLP.GeneralHelp.Name;

            //EULA are 'text' or 'htlm'
            if (!String.IsNullOrEmpty(setupAssets.EulaPath))
            {
                // A web address is kept as it is; anything else is treated as a local file path
                // and its contents are read.
                if (setupAssets.EulaPath.ToLower().StartsWith("http"))
                {
                    txtEula_Text = setupAssets.EulaPath;
                }
                else
                {

                    try
                    {
                        // A failed read is swallowed, so txtEula_Text keeps its earlier value
                        // (null on the first show), and that value then decides
                        // pnlEulaHint_Visible.
                        txtEula_Text = File.ReadAllText(setupAssets.EulaPath);
                    }
                    catch { }
                }
            }
            // With no EulaPath at all the text is not cleared either, so the hint reflects
            // whatever txtEula_Text already held.
            pnlEulaHint_Visible = !String.IsNullOrEmpty(txtEula_Text);

            //6- preffered settings
            List<KeyValuePair<string, string>> settings = InteractivityVM.Instance.SetupSettings;
            // Each saved value starts as null so the ?? fallbacks below use the asset defaults
            // when a key is missing or cannot be parsed.
            string settingInstallLocation = null;
            bool? preferedCreateShortcutUsed = null;
            bool? preferedRestoreProductData = null;
            bool? preferedBackupProductData = null;

            // First throws when a key is absent or settings is null, and bool.Parse throws on text
            // other than true or false. Each try swallows its own failure and leaves that one
            // value null.
            try
            {
                settingInstallLocation =
                  settings.First(s => s.Key == InteractivityVM.SETUP_SETTINGS_INSTALLDIR_KEY).Value;
            }
            catch { }
            try
            {
                preferedCreateShortcutUsed = bool.Parse(
                    settings.First(s => s.Key == InteractivityVM.SETUP_SETTINGS_CREATESHORTCUT_KEY).Value);
            }
            catch { }
            try
            {
                preferedRestoreProductData =
                    bool.Parse(settings.First(s => s.Key == InteractivityVM.SETUP_SETTINGS_RESTORE_KEY)
                        .Value);
            }
            catch { }
            try
            {
                preferedBackupProductData =
                    bool.Parse(settings.First(s => s.Key == InteractivityVM.SETUP_SETTINGS_KEEP_DATA_KEY)
                        .Value);
            }
            catch { }
            //folder
            this.txtFolder_Text = settingInstallLocation ?? setupAssets.InstallationDirectory;
            // A saved value wins even when it is false: a saved "False" for the shortcut overrides
            // CreateDeskstopShurtcutSelected = true, because only null falls back.
            this.chkCreateShortcut_Checked = preferedCreateShortcutUsed ?? setupAssets.CreateDeskstopShurtcutSelected;
            this.chkCreateShortcut_Visible = setupAssets.ShowCreateDeskstopShurtcut;
            this.chkRestoreSettings_Checked = preferedRestoreProductData ?? setupAssets.RestoreProductDataSelected;
            this.chkRestoreSettings_Visible = setupAssets.RestoreProductData;
            this.chkRestoreSettingsToolTip_Text = setupAssets.ProductDataToolTip;
            this.chkRestoreSettingsToolTip_Visible = !String.IsNullOrEmpty(chkRestoreSettingsToolTip_Text);
            // The saved keep-data value is read under SETUP_SETTINGS_KEEP_DATA_KEY, the same key
            // GetSettings writes for uninstall.
            this.chkKeepData_Checked = preferedBackupProductData ?? setupAssets.BackupProductDataSelected;
            this.chkKeepData_Visible = setupAssets.BackupProductData;
            imgBrand_Source = setupAssets.CompanyLogoPath;
            // Support panel is shown on uninstall only
            pnlSupport_Visible = setupAssets.SetupType == SetupType.Uninstall;

            // The activation entry shows only when the assets enable it and no auto-activation
            // attempt message is active; EnterNewCodeExecute can turn it on later.
            this.pnlActivationCode_Visible = setupAssets.ShowActivationCode && !InteractivityVM.Instance.AutoActivation_AttemptMessage;
            this.btnProxySettings_Visible = setupAssets.ShowProxyConfig;
            this.btnCustomInstall_Visible = setupAssets.ShowCustomSettings;
        }

        /// <summary>
        /// Allow the system to hide all not necesary panels
        /// </summary>
        private void ResetPanels()
        {
            //1- prepare what is visible!
            pnlWelcomePage_Visible = false;
            // Clears eight panel flags, and each caller then turns on the one it wants. The
            // controls, update, verification-error, auto-activation, support, language and
            // activation-code flags keep their state.
            pnlEula_Visible = false;
            pnlCustomInstallPage_Visible = false;
            pnlCustomInstallBrowse_Visible = false;
            pnlVerificationPage_Visible = false;
            pnlCustomUninstall_Visible = false;
            pnlProxySettings_Visible = false;
            // Because the seat-count panel is in this set, every navigation that calls ResetPanels
            // hides it; only ApplyAssets turns it back on.
            pnlSeatCount_Visible = false;
        }
        internal void SupportEmail()
        {
        }

        /// <summary>
        /// Opens the given address with CommonHelper.OpenURLAsLoggedUser; a null or empty value
        /// does nothing.
        /// </summary>
        public void NavigateSite(string site)
        {
            if (string.IsNullOrEmpty(site))
            {
                return;
            }
            CommonHelper.OpenURLAsLoggedUser(site);
        }

        /// <summary>
        /// Prefixes "mailto:" unless the text already contains it somewhere, so a bare address A
        /// becomes "mailto:" + A; a null or empty value does nothing.
        /// </summary>
        public void NavigateEmail(string email)
        {
            if (string.IsNullOrEmpty(email))
            {
                return;
            }

            if (!email.Contains("mailto:"))
            {
                email = "mailto:" + email;
            }

            CommonHelper.OpenDefaultMailerAsLoggedUser(email);
        }

        /// <summary>
        /// Opens the address stored by ApplyAssets from GeneralHelp.URL, or does nothing while that
        /// is null or empty.
        /// </summary>
        internal void SupportSite()
        {
            if (string.IsNullOrEmpty(_supportSite))
            {
                return;
            }
            CommonHelper.OpenURLAsLoggedUser(_supportSite);

        }

        /// <summary>
        /// Switches to the proxy panel; the values typed there are read only when GetSettings calls
        /// GetProxySettings.
        /// </summary>
        internal void ProxySettings()
        {
            ResetPanels();
            pnlProxySettings_Visible = true;
        }

        /// <summary>
        /// Logs the event; the SetupAssets lookup is inside the try, so a missing asset object is
        /// also swallowed. It then clears the code and shows the welcome panel with code entry in
        /// place of the seat-count panel.
        /// </summary>
        internal void EnterNewCodeExecute()
        {
            //Submit Event for "Enter a new code"
            try
            {
                SetupAssests setupAssets = InteractivityVM.Instance.SetupAssets;
                EventsMgr2.SubmitSetupEvent(EventComponentID.Setup, EventFeatureID.Install,
                    SetupEvent.UserClickedSeatCountExceededEnterNewKeyCode.ToString(), setupAssets.ProductName,
                    setupAssets.SelectedLang, false, false,
                    -1);
            }
            catch { }

            // ResetPanels is not called here, so only these three panel flags change and every
            // other panel keeps its state.
            ActivationCode = "";
            pnlActivationCode_Visible = true;
            pnlWelcomePage_Visible = true;
            pnlSeatCount_Visible = false;
        }
        /// <summary>
        /// Accepts only "Add" or "Manage", with exact case. Any other value, or an empty URL, does
        /// nothing; the URL is opened before the event is logged, and any failure is swallowed.
        /// </summary>
        internal void OpenUrl(string urlType)
        {
            try
            {
                SetupAssests setupAssets = InteractivityVM.Instance.SetupAssets;
                string url = null;
                string eventName = null;
                if (urlType == "Add")
                {
                    eventName = SetupEvent.UserClickedSeatCountExceededAddDevice.ToString();
                    url = btnOpenUrl_Add;
                }
                if (urlType == "Manage")
                {
                    eventName = SetupEvent.UserClickedSeatCountExceededManageDevice.ToString();
                    url = btnOpenUrl_Manage;
                }

                if (!String.IsNullOrEmpty(url) && !String.IsNullOrEmpty(eventName))
                {
                    CommonHelper.OpenURLAsLoggedUser(url);
                    EventsMgr2.SubmitSetupEvent(EventComponentID.Setup, EventFeatureID.Install,
                    eventName, setupAssets.ProductName,
                    setupAssets.SelectedLang, false, false,
                    -1);
                }
            }
            catch { }
        }
        /// <summary>
        /// Hands closing to InteractivityVM.Instance.MainWindow_Close without sending any settings
        /// or logging an event.
        /// </summary>
        internal void CancelExecute()
        {
            InteractivityVM.Instance.MainWindow_Close();
        }

        #endregion

    }
}
