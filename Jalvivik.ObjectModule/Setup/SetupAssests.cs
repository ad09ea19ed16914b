/*
 * Holds the settings for a setup run as a mutable bag of get/set properties, each backed by its
 * own private field with no validation or logic linking one field to another. Object-typed members
 * mostly start as new instances, strings and _setLaunchAppProperties start null, and booleans
 * start false. Disposal is the only behavior: the first call logs a warning and empties the two
 * key/value lists in place, so any caller still holding those list references sees them cleared.
 */
using System;
using System.Collections.Generic;

namespace Jalvivik.ObjectModule.Setup
{
    public class SetupAssests : IDisposable
    {

        #region IDisposable
        /// <summary>
        /// Guards Dispose so the warning and list clearing run only on the first call; later calls
        /// do nothing.
        /// </summary>
        private bool _disposed = false;

        /// <summary>
        /// Standard dispose pattern where Dispose() passes true. With false, the method still logs
        /// and marks the object disposed but leaves the lists alone. Both lists must be non-null
        /// when disposing is true, because Clear is called on them directly and the setters accept
        /// any value.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed == false)
            {
                Jalvivik.Common.Logger.Instance.Warn("SetupAssests Dispose invoked.", false);
                if (disposing)
                {
                    _progressMsgs.Clear();
                    _supportedLanguges.Clear();
                }
            }
            // Written on every call, including repeat calls, but after the first call it is
            // already true and only feeds the check above.
            _disposed = true;
        }
        public void Dispose()
        {
            Dispose(true);
            // Tells the garbage collector not to run a finalizer for this instance, since cleanup
            // has already run here.
            GC.SuppressFinalize(this);
        }

        #endregion
        #region Properties

        public string CompanyLogoPath { get { return _companyLogoPath; } set { _companyLogoPath = value; } }
        public string ProductLogoHeaderPath { get { return _productLogoHeaderPath; } set { _productLogoHeaderPath = value; } }
        public string ProductLogoFooterPath { get { return _productLogoFooterPath; } set { _productLogoFooterPath = value; } }
        public string Title { get { return _title; } set { _title = value; } }
        public string WelcomeMsgKey { get { return _welcomeMsgKey; } set { _welcomeMsgKey = value; } }
        public string WelcomeMsgValue { get { return _welcomeMsgValue; } set { _welcomeMsgValue = value; } }
        public string EulaPath { get { return _eulaPath; } set { _eulaPath = value; } }
        public string InstallationDirectory { get { return _installDirectory; } set { _installDirectory = value; } }
        /// <summary>
        /// The getter hands out the live list, not a copy, so entries added through it are kept and
        /// are later wiped by Dispose(true). Assigning replaces the list outright, and Dispose then
        /// clears the new one.
        /// </summary>
        public List<KeyValuePair<string, string>> ProgressMsgs { get { return _progressMsgs; } set { _progressMsgs = value; } }
        public string OnCompleteMessage { get { return _onCompleteMessage; } set { _onCompleteMessage = value; } }
        public string OnCompleteRebootMessage { get { return _onCompleteRebootMessage; } set { _onCompleteRebootMessage = value; } }
        public SetupType SetupType { get { return _setupType; } set { _setupType = value; } }
        public bool CreateDeskstopShurtcutSelected { get { return _createDeskstopShurtcutSelected; } set { _createDeskstopShurtcutSelected = value; } }
        public bool ShowCreateDeskstopShurtcut { get { return _showCreateDeskstopShurtcut; } set { _showCreateDeskstopShurtcut = value; } }
        public string PerformActionTitle { get { return _performActionTitle; } set { _performActionTitle = value; } }
        public Jalvivik.ObjectModule.SMB.Policies.SupportPage SupportPage { get { return _supportPage; } set { _supportPage = value; } }
        public Jalvivik.ObjectModule.SupportPageCDLP.SupportPageCDLP SupportPageCDLP { get { return _supportPageCDLP; } set { _supportPageCDLP = value; } }
        public SetLaunchAppProperties SetLaunchAppProperties { get { return _setLaunchAppProperties; } set { _setLaunchAppProperties = value; } }
        public SetupVerification SetupVerification { get { return _setupVerification; } set { _setupVerification = value; } }
        /// <summary>
        /// Same live-list behavior as ProgressMsgs: the returned list is the one Dispose(true)
        /// clears in place.
        /// </summary>
        public List<KeyValuePair<string, string>> SupportedLanguges { get { return _supportedLanguges; } set { _supportedLanguges = value; } }
        public string TitleLinkText { get { return _titleLinkText; } set { _titleLinkText = value; } }
        public string TitleLinkAction { get { return _titleLinkAction; } set { _titleLinkAction = value; } }
        public string ProductName { get { return _productName; } set { _productName = value; } }
        public string SelectedLang { get { return _selectedLang; } set { _selectedLang = value; } }
        public bool RestoreProductData { get { return _restoreProductData; } set { _restoreProductData = value; } }
        public bool RestoreProductDataSelected { get { return _restoreProductDataSelected; } set { _restoreProductDataSelected = value; } }
        public bool BackupProductData { get { return _backupProductData; } set { _backupProductData = value; } }
        public bool BackupProductDataSelected { get { return _backupProductDataSelected; } set { _backupProductDataSelected = value; } }
        public string ProductDataToolTip { get { return _productDataToolTip; } set { _productDataToolTip = value; } }
        public bool ShowProxyConfig { get { return _showProxyConfig; } set { _showProxyConfig = value; } }
        public bool ShowActivationCode { get { return _showActivationCode; } set { _showActivationCode = value; } }
        public string ActivationCode { get { return _activationCode; } set { _activationCode = value; } }
        public bool ShowCustomSettings { get { return showCustomSettings; } set { showCustomSettings = value; } }
        public bool ShowLangSelectionDropDown { get { return showLangSelectionDropDown; } set { showLangSelectionDropDown = value; } }

        public AutoActivationErrorProperties AutoActivationErrorProperties { get { return _autoActivationErrorProperties; } set { _autoActivationErrorProperties = value; } }

        private string _productName;
        private string _selectedLang;

        private string _companyLogoPath;
        private string _productLogoHeaderPath;
        private string _productLogoFooterPath;
        private string _title;
        private string _titleLinkText;
        private string _titleLinkAction;

        private string _welcomeMsgKey;
        private string _welcomeMsgValue;

        private string _eulaPath;
        private string _installDirectory;
        private List<KeyValuePair<string, string>> _progressMsgs = new List<KeyValuePair<string, string>>();
        private string _onCompleteMessage;
        private string _onCompleteRebootMessage;
        /// <summary>
        /// Defaults to SetupType.None, so a caller that never assigns SetupType reads None.
        /// </summary>
        private SetupType _setupType = SetupType.None;
        /// <summary>
        /// These flags all default to false and nothing in this class derives one from another, so
        /// each Show and Selected pair holds independent values that callers must set themselves.
        /// </summary>
        private bool _showCreateDeskstopShurtcut = false;
        private bool _showProxyConfig = false;
        private bool _showActivationCode = false;
        private string _activationCode;
        private bool _createDeskstopShurtcutSelected = false;
        private bool _restoreProductData = false;
        private bool _restoreProductDataSelected = false;
        private string _productDataToolTip;
        private bool _backupProductData = false;
        private bool _backupProductDataSelected = false;
        private string _performActionTitle;
        /// <summary>
        /// Both support page objects are created with the instance, so their properties return
        /// non-null values until a caller assigns null.
        /// </summary>
        Jalvivik.ObjectModule.SMB.Policies.SupportPage _supportPage = new SMB.Policies.SupportPage();
        Jalvivik.ObjectModule.SupportPageCDLP.SupportPageCDLP _supportPageCDLP = new SupportPageCDLP.SupportPageCDLP();
        /// <summary>
        /// Unlike the neighbouring object fields, this one has no initializer, so
        /// SetLaunchAppProperties returns null until a caller assigns it.
        /// </summary>
        SetLaunchAppProperties _setLaunchAppProperties;
        private bool showCustomSettings = false;
        private bool showLangSelectionDropDown = false;
        /// <summary>
        /// Created eagerly, so SetupVerification can be used without any setup step.
        /// </summary>
        private SetupVerification _setupVerification = new SetupVerification();
        /// <summary>
        /// Filled only through the SupportedLanguges getter or setter, and emptied by
        /// Dispose(true).
        /// </summary>
        private List<KeyValuePair<string, string>> _supportedLanguges = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// Created eagerly, so AutoActivationErrorProperties returns an instance even when no
        /// activation error has been recorded.
        /// </summary>
        private AutoActivationErrorProperties _autoActivationErrorProperties = new AutoActivationErrorProperties();
        #endregion Properties
    }
}
