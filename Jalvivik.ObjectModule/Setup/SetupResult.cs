/*
 * Describes the outcome a setup step reports for display. It records success or failure, which
 * buttons and links to show, reboot handling, an error code and an ordered list of display
 * messages. Constructors that take a language code fill the title and button labels from localized
 * resources. The static GetUnknownError and GetVerificationError build failure results with a
 * standard three-entry message. The Add helpers append title, description, bullet and spacer
 * entries, and GetMessagesText and LogIT flatten this state into text for the log.
 */
using Jalvivik.Common;
using Jalvivik.ObjectModule.SupportPageCDLP;
using Jalvivik.ObjectModule.SeatCount;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Jalvivik.ObjectModule.Setup
{
    public class SetupResult
    {
        /// <summary>
        /// Starts true, so a result from the parameterless constructor reports success until it is
        /// changed.
        /// </summary>
        bool _result = true;
        bool _showRebootButton = false;
        bool _rebootDontAskUser = false;
        bool _needsContinuesSetup = false;
        bool _showRetryButton = false;
        bool _appendAddRemoveLink = false;
        bool _softFail = false;
        bool _unknownError = false;
        bool _closeSetup = false;

        bool _ignoreError = false;

        /// <summary>
        /// When the SetupType.Upgrade does a new MSI uninstall-install, we want to show the user an error message.
        /// In this cas we hold the UI until there is some respond from the user.
        /// </summary>
        bool _shouldRedirectToAutomaticActivationFailedWelcomeScreen = false;
        string _errorTitle = string.Empty;
        /// <summary>
        /// List order is display order; the Add helpers only append to it.
        /// </summary>
        List<SetupDisplayMessage> _disMessages = new List<SetupDisplayMessage>();
        string _primaryButtonName = string.Empty;
        string _rebootIgnoredPrimaryButtonName = string.Empty;
        /// <summary>
        /// Starts at the success code, which alone makes SilentOk true for a new result.
        /// </summary>
        int _errorCode = GlobalVar.ErrorCodes._errorSuccess;

        /// <summary>
        /// Created up front, so LogIT can read its fields on a new result without a null reference.
        /// </summary>
        RebootProperties _rebootProperties = new RebootProperties();

        string _langCode = string.Empty;

        FeatureSupportProperties _featureSupportProperties = new FeatureSupportProperties();

        public SeatCountProperties SeatCountProperties = new SeatCountProperties();

        /// <summary>
        /// Unlike the language overloads, this constructor reads no resources, so the title and
        /// button labels stay empty. A plain 'new SetupResult()' binds here rather than to
        /// SetupResult(string langCode = ""), because C# prefers the overload that needs no default
        /// argument.
        /// </summary>
        public SetupResult()
        {
        }

        public string PrimaryButtonName
        {
            get { return _primaryButtonName; }
            set { _primaryButtonName = value; }
        }

        public string RebootIgnoredPrimaryButtonName
        {
            get { return _rebootIgnoredPrimaryButtonName; }
            set { _rebootIgnoredPrimaryButtonName = value; }

        }

        public bool ShowRebootButton
        {
            get { return _showRebootButton; }
            set { _showRebootButton = value; }
        }

        public bool RebootDontAskUser
        {
            get { return _rebootDontAskUser; }
            set { _rebootDontAskUser = value; }
        }


        public bool ShowRetryButton
        {
            get { return _showRetryButton; }
            set { _showRetryButton = value; }
        }

        public bool AppendAddRemoveLink
        {
            get { return _appendAddRemoveLink; }
            set { _appendAddRemoveLink = value; }
        }

        public bool ResultOk
        {
            get { return _result; }
            set { _result = value; }
        }

        public bool SoftFail
        {
            get { return _softFail; }
            set { _softFail = value; }
        }


        public bool UnknownError
        {
            get { return _unknownError; }
            set { _unknownError = value; }
        }


        public string ErrorTitle
        {
            get { return _errorTitle; }
            set { _errorTitle = value; }
        }


        /// <summary>
        /// The setter replaces the list, and later Add calls append to the new one.
        /// </summary>
        public List<SetupDisplayMessage> DisplayMessages
        {
            get { return _disMessages; }
            set { _disMessages = value; }
        }


        public bool NeedsContinuesSetup
        {
            get
            {
                return _needsContinuesSetup;
            }
            set
            {
                _needsContinuesSetup = value;
            }
        }


        public int ErrorCode
        {
            get
            {
                return _errorCode;
            }
            set
            {
                _errorCode = value;
            }
        }

        /// <summary>
        /// None and any value not listed share the generic 'cannot continue' resource.
        /// </summary>
        public static string GetSetupErrorTitle(SetupType type, string lang)
        {
            switch (type)
            {
                case SetupType.Install:
                    {
                        return ResourceMgr.Instance.GetValue(lang, "JID_InstallCantContinue");
                    }
                case SetupType.Uninstall:
                    {
                        return ResourceMgr.Instance.GetValue(lang, "JID_UnInstallCantContinue");
                    }
                case SetupType.Upgrade:
                    {
                        return ResourceMgr.Instance.GetValue(lang, "JID_UpgradeCantContinue");
                    }
                case SetupType.None:
                default:
                    {
                        return ResourceMgr.Instance.GetValue(lang, "JID_SetupCantContinue");
                    }
            }
        }

        /// <summary>
        /// Every label comes from langCode, because the parameterless constructor sets none. The
        /// list ends with three entries: the internal-error text with the exception message as its
        /// description (empty when e is null), a spacer, and the contact-support title.
        /// </summary>
        public static SetupResult GetUnknownError(SetupType type, bool softError, Exception e = null, string langCode = "")
        {
            SetupResult res = new SetupResult();
            string messageStr = string.Empty;
            res.ErrorTitle = SetupResult.GetSetupErrorTitle(type, langCode);
            res.ResultOk = false;
            res.PrimaryButtonName = ResourceMgr.Instance.GetValue(langCode, "JID_ButtonClose");
            if (string.IsNullOrEmpty(res.PrimaryButtonName))
            {
                res.PrimaryButtonName = ResourceMgr.Instance.GetValue(langCode, "JID_ButtonClose");
            }
            res.SoftFail = softError;
            res.UnknownError = true;
            messageStr = ResourceMgr.Instance.GetValue(langCode, "JID_InternalError");
            if (string.IsNullOrEmpty(messageStr))
            {
                messageStr = ResourceMgr.Instance.GetValue(langCode, "JID_InternalError");
            }
            res.AddDisplayMessage(messageStr, e?.Message ?? "");
            res.AddEmptyLine();
            messageStr = ResourceMgr.Instance.GetValue(langCode, "JID_ContactSupport");
            if (string.IsNullOrEmpty(messageStr))
            {
                messageStr = ResourceMgr.Instance.GetValue(langCode, "JID_ContactSupport");
            }
            res.AddTitle(messageStr);
            // The failure code also makes SilentOk false for this result.
            res.ErrorCode = (int)GlobalVar.ErrorCodes._error_ERROR_INSTALL_FAILED;
            return res;
        }



        /// <summary>
        /// Same layout as GetUnknownError, except for the verification text in the first entry and
        /// UnknownError set to false; these are the only differences between the two results.
        /// </summary>
        public static SetupResult GetVerificationError(SetupType type, bool softError, Exception e = null, string langCode = "")
        {
            SetupResult res = new SetupResult();
            string messageStr = string.Empty;
            res.ErrorTitle = SetupResult.GetSetupErrorTitle(type, langCode);
            res.ResultOk = false;
            res.PrimaryButtonName = ResourceMgr.Instance.GetValue(langCode, "JID_ButtonClose");
            if (string.IsNullOrEmpty(res.PrimaryButtonName))
            {
                res.PrimaryButtonName = ResourceMgr.Instance.GetValue(langCode, "JID_ButtonClose");
            }
            res.SoftFail = softError;
            res.UnknownError = false;
            messageStr = ResourceMgr.Instance.GetValue(langCode, "JID_VerificationError");
            if (string.IsNullOrEmpty(messageStr))
            {
                messageStr = ResourceMgr.Instance.GetValue(langCode, "JID_VerificationError");
            }
            res.AddDisplayMessage(messageStr, e?.Message ?? "");
            res.AddEmptyLine();
            messageStr = ResourceMgr.Instance.GetValue(langCode, "JID_ContactSupport");
            if (string.IsNullOrEmpty(messageStr))
            {
                messageStr = ResourceMgr.Instance.GetValue(langCode, "JID_ContactSupport");
            }
            res.AddTitle(messageStr);
            res.ErrorCode = (int)GlobalVar.ErrorCodes._error_ERROR_INSTALL_FAILED;
            return res;
        }

        /// <summary>
        /// If the client side supports multiple languages we should pass the language code so the text would be in the correct language.
        /// </summary>
        /// <param name="resultOK"></param>
        /// <param name="langCode"></param>
        public SetupResult(bool resultOK, string langCode = "")
        {
            // PrimaryButtonName ends as the Finish label, replacing the Close label set just
            // below, while the reboot-ignored button keeps Close. CloseSetup and IgnoreError are
            // not assigned here and keep their false initial values.
            _langCode = langCode;
            _errorTitle = ResourceMgr.Instance.GetValue(_langCode, "JID_SetupCantContinue");
            _primaryButtonName = ResourceMgr.Instance.GetValue(_langCode, "JID_ButtonClose");
            _rebootIgnoredPrimaryButtonName = ResourceMgr.Instance.GetValue(_langCode, "JID_ButtonClose");
            ShowRetryButton = ShowRebootButton = AppendAddRemoveLink = SoftFail = false;
            ResultOk = resultOK;
            PrimaryButtonName = ResourceMgr.Instance.GetValue(_langCode, "JID_ButtonFinish");
            _disMessages.Clear();
        }

        /// <summary>
        /// If the client side supports multiple languages we should pass the language code so the text would be in the correct language.
        /// </summary>
        /// <param name="langCode"></param>
        public SetupResult(string langCode = "")
        {
            // Follows the same label order as the overload above, so the primary button again ends
            // as Finish, with ResultOk fixed to true.
            _langCode = langCode;
            _errorTitle = ResourceMgr.Instance.GetValue(_langCode, "JID_SetupCantContinue");
            _primaryButtonName = ResourceMgr.Instance.GetValue(_langCode, "JID_ButtonClose");
            _rebootIgnoredPrimaryButtonName = ResourceMgr.Instance.GetValue(_langCode, "JID_ButtonClose");
            ShowRetryButton = ShowRebootButton = AppendAddRemoveLink = SoftFail = false;
            PrimaryButtonName = ResourceMgr.Instance.GetValue(_langCode, "JID_ButtonFinish");
            ResultOk = true;
            _disMessages.Clear();
            CloseSetup = false;
            IgnoreError = false;
        }


        public string LangCode
        {
            get
            {
                return _langCode;
            }
            set
            {
                _langCode = value;
            }
        }


        public RebootProperties RebootProperties
        {
            get
            {
                return _rebootProperties;
            }
            set
            {
                _rebootProperties = value;
            }
        }


        public bool SilentOk
        {
            get
            {
                // Depends only on ErrorCode, not on ResultOk; the success and
                // success-with-reboot-required codes both count as OK.
                return ErrorCode == GlobalVar.ErrorCodes._errorSuccess || ErrorCode == GlobalVar.ErrorCodes._errorSuccessRebootRequired;
            }
        }


        public bool CloseSetup
        {
            get
            {
                return _closeSetup;
            }
            set
            {
                _closeSetup = value;
            }
        }


        public bool IgnoreError
        {
            get
            {
                return _ignoreError;
            }
            set
            {
                _ignoreError = value;
            }
        }

        public FeatureSupportProperties FeatureSupportProperties
        {
            get
            {
                return _featureSupportProperties;
            }
            set
            {
                _featureSupportProperties = value;
            }
        }

        public bool ShouldRedirectToAutomaticActivationFailedWelcomeScreen
        {
            get
            {
                return _shouldRedirectToAutomaticActivationFailedWelcomeScreen;
            }
            set
            {
                _shouldRedirectToAutomaticActivationFailedWelcomeScreen = value;
            }
        }

        public string GetMessagesText()
        {
            string message = string.Empty;
            try
            {
                // Entries are separated by CRLF, with nothing before the first one; each adds its
                // title, its description and its comma-joined bullets.
                foreach (SetupDisplayMessage msg in _disMessages)
                {
                    if (!string.IsNullOrEmpty(message))
                    {
                        message += "\r\n";
                    }
                    message += (msg.Title ?? "NoTitle" + "\r\n");
                    message += (msg.Description ?? "NoDescription" + "\r\n");
                    message += string.Join(",", msg?.Bullets);

                }
            }
            catch (Exception ex)
            {
                // On any exception the error is logged and the text built up to that point is
                // returned.
                Logger.Instance.Error($"Error - {ex.Message}");
            }
            return message;
        }

        public void LogIT(string by)
        {
            // Writes the flags, reboot settings, flattened messages and error code at Trace level,
            // framed by blank lines, with the 'by' text first.
            Logger.Instance.Trace("");
            Logger.Instance.Trace($"By: {by}");
            Logger.Instance.Trace($"  _errorTitle - {_errorTitle}");
            Logger.Instance.Trace($"  _showRebootButton - {_showRebootButton.ToString()}");
            Logger.Instance.Trace($"  _showRetryButton - {_showRetryButton.ToString()}");
            Logger.Instance.Trace($"  _rebootDontAskUser - {_rebootDontAskUser.ToString()}");
            Logger.Instance.Trace($"   RebootProperties.enabled - {this.RebootProperties.enabled.ToString()}");
            Logger.Instance.Trace($"   RebootProperties.timeoutInSeconds - {this.RebootProperties.timeoutInSeconds.ToString()}");
            Logger.Instance.Trace($"  _appendAddRemoveLink - {_appendAddRemoveLink.ToString()}");
            Logger.Instance.Trace($"  _closeSetup - {_closeSetup.ToString()}");
            Logger.Instance.Trace($"  _ignoreError - {_ignoreError.ToString()}");
            Logger.Instance.Trace($"  _result - {_result.ToString()}");
            Logger.Instance.Trace($"  _button - {_primaryButtonName.ToString()}");
            Logger.Instance.Trace($"  _softFail - {_softFail.ToString()}");
            Logger.Instance.Trace($"  _disMessages - {this.GetMessagesText()}");
            Logger.Instance.Trace($"  _errorCode - {this.ErrorCode.ToString()}");
            Logger.Instance.Trace("");
        }

        public void AddTitle(string title)
        {
            // Title-only entry with an empty description and null bullets.
            this.DisplayMessages.Add(new SetupDisplayMessage(title, "", null));
        }

        public void AddDisplayMessage(string title, string description, List<string> messages = null)
        {
            this.DisplayMessages.Add(new SetupDisplayMessage(title, description, messages));
        }

        public void AddBullets(List<string> messages = null)
        {
            // Bullet-only entry with empty title and description.
            this.DisplayMessages.Add(new SetupDisplayMessage("", "", messages));
        }

        public void AddEmptyLine()
        {
            // Spacer entry with empty title and description and no bullets; the failure factories
            // use it to separate the main message from the support line.
            this.DisplayMessages.Add(new SetupDisplayMessage("", "", null));
        }

        public void AddDescription(string description, bool appendEmptyLineBefore = true)
        {
            // By default a spacer goes in first, so AddDescription(text) appends two entries and
            // the description shows as its own paragraph.
            if (appendEmptyLineBefore)
            {
                this.AddEmptyLine();
            }
            this.DisplayMessages.Add(new SetupDisplayMessage("", description, null));
        }
    }
}
