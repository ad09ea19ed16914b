/*
 * Backs the account page, which shows the subscription name, product version, licence information
 * lines, key code and account-capability list. All of these are read from an account-page policy
 * packet fetched through FeaturesDataAccess. Showing the page first asks the service to refresh
 * its entitlement state and then rebuilds every bound list and label from the fetched data. When
 * the CDLPAccountPage app setting is not true, only the under-construction panel is shown.
 * Commands created in the constructor handle licence-line actions, key-code copy, key-code
 * switching and the my-account link, while entitlement and key-switch results each have their own
 * visibility, severity and text properties.
 */
using Jalvivik.Common;
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ManagementConsole.VM.Shared;
using Jalvivik.ObjectModule;
using static Jalvivik.ObjectModule.CloudEvents.Events;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.Packets.Common;
using static Jalvivik.ObjectModule.Protocol.ControlCenter;
using Jalvivik.ObjectModule.SupportPageCDLP;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace Jalvivik.ManagementConsole.VM
{
    public class AccountPageVM : BaseVM
    {
        /// <summary>
        /// True only when the CDLPAccountPage app setting parses as a boolean true, for example
        /// "True" or "true"; a missing value or text such as "yes" yields false.
        /// </summary>
        public static bool EnableAccountPage
        {
            get
            {
                bool enablePage = false;
                if (bool.TryParse(ConfigurationManager.AppSettings["CDLPAccountPage"], out enablePage))
                    return enablePage;
                else
                    return false;
            }
        }

        #region Bindable properties -------------------------------------------------------------------------

        /// <summary>
        ///  In case we are not going to implement the entuire semi-non-rated CDLP entitlements feature, at least we should replay the different 
        /// strings with 'Under construction' title and message.
        /// </summary>
        private bool _pnlUnderConstruction_Visible;
        public bool pnlUnderConstruction_Visible
        {
            get { return _pnlUnderConstruction_Visible; }
            set { if (value != _pnlUnderConstruction_Visible) { _pnlUnderConstruction_Visible = value; NotifyPropertyChanged("pnlUnderConstruction_Visible"); } }
        }

        private string _lblSubscriptionName_Text;

        /// <summary>
        /// Filled from FullSubscriptionName in ShowAccountPage.
        /// </summary>
        public string LblSubscriptionName_Text
        {
            get { return _lblSubscriptionName_Text; }
            set { if (value != _lblSubscriptionName_Text) { _lblSubscriptionName_Text = value; NotifyPropertyChanged("LblSubscriptionName_Text"); } }
        }

        private string _lblVersion_Text;

        public string LblVersion_Text
        {
            get { return _lblVersion_Text; }
            set { if (value != _lblVersion_Text) { _lblVersion_Text = value; NotifyPropertyChanged("LblVersion_Text"); } }
        }

        /// <summary>
        /// ShowAccountPage always assigns a newly built list, so the reference comparison in the
        /// setter sees a change and the view rebinds.
        /// </summary>
        private List<ReportInfoLine> _lstLicenseInfoLines;

        public List<ReportInfoLine> LstLicenseInfoLines
        {
            get { return _lstLicenseInfoLines; }
            set { if (value != _lstLicenseInfoLines) { _lstLicenseInfoLines = value; NotifyPropertyChanged("LstLicenseInfoLines"); } }
        }

        /// <summary>
        /// Visibility, severity status and text of the entitlement refresh error;
        /// ShowEntitlementError sets all three together.
        /// </summary>
        private bool _txtEntitlementMessage_Visible = false;

        public bool TxtEntitlementMessage_Visible
        {
            get { return _txtEntitlementMessage_Visible; }
            set { if (value != _txtEntitlementMessage_Visible) { _txtEntitlementMessage_Visible = value; NotifyPropertyChanged("TxtEntitlementMessage_Visible"); } }
        }

        private string _txtEntitlementMessage_Status;

        public string TxtEntitlementMessage_Status
        {
            get { return _txtEntitlementMessage_Status; }
            set { if (value != _txtEntitlementMessage_Status) { _txtEntitlementMessage_Status = value; NotifyPropertyChanged("TxtEntitlementMessage_Status"); } }
        }

        private string _txtEntitlementMessage_Text;

        public string TxtEntitlementMessage_Text
        {
            get { return _txtEntitlementMessage_Text; }
            set { if (value != _txtEntitlementMessage_Text) { _txtEntitlementMessage_Text = value; NotifyPropertyChanged("TxtEntitlementMessage_Text"); } }
        }

        private string _keyCode;

        public string KeyCode
        {
            get { return _keyCode; }
            set { if (value != _keyCode) { _keyCode = value; NotifyPropertyChanged("KeyCode"); } }
        }

        /// <summary>
        /// Assigned in the constructor to a command that puts its string parameter on the
        /// clipboard.
        /// </summary>
        public System.Windows.Input.ICommand btnCopyCode_Click { get; set; }

        /// <summary>
        /// Set true after a copy and reset only in InitializePage, not on each PrepareToShow.
        /// </summary>
        private bool _lblCopyPasteSuccessful_Visible = false;

        public bool lblCopyPasteSuccessful_Visible
        {
            get { return _lblCopyPasteSuccessful_Visible; }
            set { if (value != _lblCopyPasteSuccessful_Visible) { _lblCopyPasteSuccessful_Visible = value; NotifyPropertyChanged("lblCopyPasteSuccessful_Visible"); } }
        }

        private bool _pnlSwitchKeycode_Visible = false;

        public bool pnlSwitchKeycode_Visible
        {
            get { return _pnlSwitchKeycode_Visible; }
            set { if (value != _pnlSwitchKeycode_Visible) { _pnlSwitchKeycode_Visible = value; NotifyPropertyChanged("pnlSwitchKeycode_Visible"); } }
        }

        private string _newKeyCode;

        /// <summary>
        /// Key code typed for switching; every change also hides the previous switch result through
        /// the PropertyChanged handler.
        /// </summary>
        public string NewKeyCode
        {
            get { return _newKeyCode; }
            set { if (value != _newKeyCode) { _newKeyCode = value; NotifyPropertyChanged("NewKeyCode"); } }
        }

        /// <summary>
        /// Visibility, severity status and text of the key-switch result; ShowKeySwitchMessage sets
        /// all three together.
        /// </summary>
        private bool _txtKeySwitchMessage_Visible = false;

        public bool TxtKeySwitchMessage_Visible
        {
            get { return _txtKeySwitchMessage_Visible; }
            set { if (value != _txtKeySwitchMessage_Visible) { _txtKeySwitchMessage_Visible = value; NotifyPropertyChanged("TxtKeySwitchMessage_Visible"); } }
        }

        private string _txtKeySwitchMessage_Status;

        public string TxtKeySwitchMessage_Status
        {
            get { return _txtKeySwitchMessage_Status; }
            set { if (value != _txtKeySwitchMessage_Status) { _txtKeySwitchMessage_Status = value; NotifyPropertyChanged("TxtKeySwitchMessage_Status"); } }
        }

        private string _txtKeySwitchMessage_Text;

        public string TxtKeySwitchMessage_Text
        {
            get { return _txtKeySwitchMessage_Text; }
            set { if (value != _txtKeySwitchMessage_Text) { _txtKeySwitchMessage_Text = value; NotifyPropertyChanged("TxtKeySwitchMessage_Text"); } }
        }

        private List<string> _lstMyAccountLines;

        public List<string> LstMyAccountLines
        {
            get { return _lstMyAccountLines; }
            set { if (value != _lstMyAccountLines) { _lstMyAccountLines = value; NotifyPropertyChanged("LstMyAccountLines"); } }
        }

        private string _btnMyAccount_Text;

        public string BtnMyAccount_Text
        {
            get { return _btnMyAccount_Text; }
            set { if (value != _btnMyAccount_Text) { _btnMyAccount_Text = value; NotifyPropertyChanged("BtnMyAccount_Text"); } }
        }

        private string _btnMyAccount_Param;

        /// <summary>
        /// Holds ManageSubscriptionOnline.URL; the view passes it back as the parameter of
        /// btnMyAccount_Click.
        /// </summary>
        public string BtnMyAccount_Param
        {
            get { return _btnMyAccount_Param; }
            set { if (value != _btnMyAccount_Param) { _btnMyAccount_Param = value; NotifyPropertyChanged("BtnMyAccount_Param"); } }
        }

        private readonly System.Windows.Input.ICommand _btnAction_Click;

        public System.Windows.Input.ICommand btnAction_Click { get { return _btnAction_Click; } }
        public System.Windows.Input.ICommand btnNewKeyCode_Click { get; set; }
        public System.Windows.Input.ICommand btnMyAccount_Click { get; set; }
        #endregion Bindable properties ----------------------------------------------------------------------

        public AccountPageVM(BaseVM parent) : base(parent, ViewMode.View)
        {
            // Licence-line buttons built in ShowAccountPage share this one command, so all their
            // clicks arrive in Action with the line's parameter.
            _btnAction_Click = new RelayCommand<string>(Action);
            btnCopyCode_Click = new RelayCommand<string>(CopyCodeExecute);
            btnNewKeyCode_Click = new RelayCommand(NewKeyCodeExecute);
            btnMyAccount_Click = new RelayCommand<string>(VisitMyAccountExecute);

            // The page listens to its own notifications so it can react to edits of NewKeyCode.
            this.PropertyChanged += AccountPageVM_PropertyChanged;
        }

        private void AccountPageVM_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Editing the new key code hides a result message that belongs to the previous
            // attempt.
            if (e.PropertyName == "NewKeyCode")
                ShowKeySwitchMessage(null);
        }

        private void VisitMyAccountExecute(string param)
        {
            // A parameter recognised as a get-URLs operation opens the portal URL; any other
            // parameter is passed on to InteractivityVM.
            if (FeaturesServiceExtensions.IsGetUrlsOperation(param))
            {
                ShowProgress(() =>
                {
                    string _signInUrl, portalUrl;
                    // Nothing is opened when GetUrls reports failure.
                    if (new FeaturesDataAccess().GetUrls(out _signInUrl, out portalUrl))
                        CommonHelper.OpenURLAsLoggedUser(portalUrl);
                }, Resx("JID_MC_MSG_LOADING"));
            }
            else
            {
                InteractivityVM.Instance.PerformAction(param);
            }
        }

        private void NewKeyCodeExecute()
        {
            // The old result is hidden before the switch starts, so an earlier message is not left
            // showing during the new attempt.
            ShowKeySwitchMessage(null);
            var da = new FeaturesDataAccess();
            ShowProgress(() =>
            {
                string operResultMessage;
                // The service's message is shown at High severity when the switch fails and at Low
                // when it succeeds; a null or empty message hides the area.
                bool success = da.SwitchKeyCode(FeatureType.ProductSuiteFeature, NewKeyCode, out operResultMessage);
                ShowKeySwitchMessage(operResultMessage, !success);
            }, Resx("JID_MC_MSG_SWITCHING_KEYCODE"));
        }

        private void CopyCodeExecute(string keycode)
        {
            // The clipboard write goes through Dispatch, and the success label is shown right
            // after that call.
            Dispatch(() => { Clipboard.SetText(keycode); });
            lblCopyPasteSuccessful_Visible = true;
        }

        internal void Action(string param)
        {
            // Expects LstLicenseInfoLines to have been filled by ShowAccountPage; the first line
            // whose action parameter, as text, equals param is used.
            var line = LstLicenseInfoLines
                .FirstOrDefault(l => l.btnAction_Parameter.ToString() == param);
            var actionTitle = line?.btnAction_Text;
            if (actionTitle != null)
            {
                // Builds the event name by putting the button title in place of the underscore.
                // Example: the title "Renew" gives "UserClickedTheRenewButton". No event is sent
                // when no line matches.
                var evNmae = LicenseEvent.UserClickedThe_Button.ToString().Replace("_", actionTitle);
                new FeaturesDataAccess().SendEvent(ExManagementConsoleServices.GetProductFeature(), EventFeatureID.License, evNmae);
            }

            // Any text that parses as a ButtonAction, including a numeric string, takes this
            // branch; only Refresh does anything here, and other values are ignored.
            if (Enum.TryParse(param, out ButtonAction btnAct))
            {
                if (btnAct == ButtonAction.Refresh)
                {
                    ShowProgress(
                        () =>
                        {
                            // The refresh reports and clears errors; the page is rebuilt only when
                            // the refresh succeeds, otherwise the entitlement error stays on
                            // screen.
                            if(RefreshEntitlement(true, true))
                                ShowAccountPage();
                        },
                        Resx("JID_MC_MESSAGE_REFRESHING"));
                }
            }
            else
            {
                // This path opens the sign-in URL, whereas VisitMyAccountExecute opens the portal
                // URL for the same kind of parameter.
                if (FeaturesServiceExtensions.IsGetUrlsOperation(param))
                {
                    ShowProgress(() =>
                    {
                        string _signInUrl, portalUrl;
                        if (new FeaturesDataAccess().GetUrls(out _signInUrl, out portalUrl))
                            CommonHelper.OpenURLAsLoggedUser(_signInUrl);
                    }, Resx("JID_MC_MSG_LOADING"));
                }
                else
                    InteractivityVM.Instance.PerformAction(param);
            }
        }

        /// <summary>
        /// Rebuilds the page from current policy data without asking for an entitlement refresh.
        /// </summary>
        public override bool PrepareToRefreshExt(object param)
        {
            ShowAccountPage();
            return true;
        }

        public override bool PrepareToRefresh()
        {
            // Refreshes without showing a failure and without clearing an entitlement error that
            // is already shown.
            RefreshEntitlement(false, false);
            ShowAccountPage();
            return true;
        }

        public override void PrepareToShow()
        {
            // Inputs and messages are reset before the enable check, so even the disabled page
            // starts without stale messages.
            NewKeyCode = "";
            TxtKeySwitchMessage_Visible = false;
            TxtEntitlementMessage_Visible = false;

            if (!EnableAccountPage)
            {
                this.pnlUnderConstruction_Visible = true;
                return;
            }
            // A previous error is cleared, but a failure from this refresh is not shown.
            RefreshEntitlement(false, true);
            ShowAccountPage();
        }

        public override void InitializePage()
        {
            // The copy confirmation is hidden here, once at initialisation, rather than on each
            // show.
            lblCopyPasteSuccessful_Visible = false;
            FeaturesServiceExtensions.SendEvent(new FeaturesDataAccess(), ExManagementConsoleServices.GetProductFeature(), EventFeatureID.Pages,
                ManagementConsoleEvent.UserVisitedAccountPage.ToString());
        }

        private void ShowAccountPage()
        {
            var accountData = GetAccountPageData();

            LblSubscriptionName_Text = accountData.FullSubscriptionName;
            LblVersion_Text = accountData.ProductVersion;

            var infoLines = new List<ReportInfoLine>();
            // Lines for which ReportInfoFrom returns null are dropped; each kept line is wired to
            // btnAction_Click.
            foreach (var line in accountData.SubscriptionReport)
            {
                var rline = ReportInfoLine.ReportInfoFrom(line, this.btnAction_Click);
                if (rline != null)
                    infoLines.Add(rline);
            }
            LstLicenseInfoLines = infoLines;

            KeyCode = accountData.KeyCode;
            pnlSwitchKeycode_Visible = accountData.SupportKeySwitch;
            // Only the Text of each account capability is kept for display.
            LstMyAccountLines = new List<string>(from r in accountData.AccountCapabilites select r.Text);
            BtnMyAccount_Text = accountData.ManageSubscriptionOnline.Name;
            BtnMyAccount_Param = accountData.ManageSubscriptionOnline.URL;
        }

        /// <summary>Obtains information to build account page from management console service</summary>
        private AccountPageData GetAccountPageData()
        {
            var da = new FeaturesDataAccess();
            // Fetches the account-page policy packet for the current product feature and returns
            // its AccountPage part.
            return da.GetPolicies<AccountPageCDLPPacket>(ExManagementConsoleServices.GetProductFeature(), SubTypeAccountPagePolicy).AccountPage;
        }

        private bool RefreshEntitlement(bool handleError, bool cleanError)
        {
            if (cleanError)
                ShowEntitlementError(null);

            // Asks the service to refresh entitlement state now; the operation is sent as JSON.
            var operPack = new OperationPacket() { operarionID = OperationPacket.OperationID.Entitlement_RefreshStateNow };
            var da = new FeaturesDataAccess();
            var res = da.ExecuteOperation(ExManagementConsoleServices.GetProductFeature(), operPack.ToJson());
            try
            {
                // Only the first response element is examined. Any exception from reading it, such
                // as an empty response, is swallowed and the method returns true.
                var genresult = new GenericPacket(res.ElementAt(0));
                // A failed result returns false and shows its error only when handleError is set;
                // otherwise the method returns true even for a failed result.
                if (genresult.Result != ObjectModule.Protocol.Result.Succeeded && handleError)
                {
                    ShowEntitlementError(genresult.ErrorMessage);
                    return false;
                }
            }
            catch { }
            return true;
        }

        private void ShowEntitlementError(string message)
        {
            // A null or empty message hides the entitlement area; any other text is shown at High
            // severity.
            if (string.IsNullOrEmpty(message))
            {
                TxtEntitlementMessage_Visible = false;
            }
            else
            {
                TxtEntitlementMessage_Visible = true;
                TxtEntitlementMessage_Status = ReportSeverity.High.ToString();
                TxtEntitlementMessage_Text = message;
            }
        }

        private void ShowKeySwitchMessage(string message, bool isError = false)
        {
            // A null or empty message hides the key-switch area; otherwise isError selects High or
            // Low severity.
            if (string.IsNullOrEmpty(message))
            {
                TxtKeySwitchMessage_Visible = false;
            }
            else
            {
                TxtKeySwitchMessage_Visible = true;
                TxtKeySwitchMessage_Status = isError ? ReportSeverity.High.ToString() : ReportSeverity.Low.ToString();
                TxtKeySwitchMessage_Text = message;
            }
        }
    }
}
