/*
 * Drives one in-product message dialog. ShowV2Message reads an InProductMessageV2 and picks a
 * panel from its EventType. It decodes the message's PrivateData into a packet object for that
 * type, then fills the bindable properties from that packet and from the common header fields.
 * User actions come in through the command objects built in the constructor and reach the internal
 * action methods. Those methods write the user's choice back into the packet's UIItems, serialize
 * the packet into _ipm.PrivateData, report it through MessagesDataAccess.ReportUserActionsV2 and
 * raise CloseWindowRequest. The VPN connect choice instead calls a local named-pipe service on a
 * worker thread and shows the result in place.
 */
using Jalvivik.Common;
using Jalvivik.Messanger.DA;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.CloudEvents;
using Jalvivik.ObjectModule.Messages;
using Jalvivik.ObjectModule.Messages.Types;
using Jalvivik.ObjectModule.Net;
using static Jalvivik.ObjectModule.Protocol;
using Jalvivik.ObjectModule.VPN;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Input;

namespace Jalvivik.MessangerTng.VM
{
    /// <summary>
    /// Holds the state of one displayed message for a WPF view. The packet fields that
    /// ShowV2Message sets are not reset by any code in this class.
    /// </summary>
    public class MessageV2VM : INotifyPropertyChanged
    {
        #region Members

        /// <summary>
        /// Signals that the dialog should close. Every raise in this class passes a null sender and
        /// null args, so handlers must not read them.
        /// </summary>
        public event EventHandler?    CloseWindowRequest;

        public event PropertyChangedEventHandler? PropertyChanged;

        #endregion

        /// <summary>
        /// Builds one command object per user action, each holding this view model. They must exist
        /// before ShowV2Message runs, because the ask-update-time branch hands
        /// btnAskUpdateTime_Click to every button model it creates.
        /// </summary>
        public MessageV2VM()
        {
            btnCamMicApply_Click = new MessageV2CamMicApplyCommand(this);
            btnCamMicSettings_Click = new MessageV2CamMicSettingsCommand(this);

            btnVPNNetDetectApply_Click = new MessageV2VPNNetDetectApplyCommand(this);
            btnVPNNetDetectSettings_Click = new MessageV2VPNNetDetectSettingsCommand(this);
            btnVisitAction = new MessageV2VisitCommand(this);

            btnAskUpdateTime_Click = new MessageV2AskUpdateTimeCommand(this);
            btnAskUpdateTimePickTime_Click = new MessageV2AskUpdateTimePickTimeCommand(this);

            btnScanReport_Click = new MessageV2ScanReportCommand(this);
            btnEnableProtection_Click = new MessageV2EnableProtectionCommand(this);
          
            btnNotificationLink_Click = new MessageV2NotificationCommand(this);
        }

        /// <summary>
        /// Every bindable property here follows the same pattern. The setter stores the value and
        /// raises PropertyChanged only when it differs from the current one. The string passed must
        /// match the property name exactly, or bound views will not refresh.
        /// </summary>
        public MessageSeverity              imgSeverity_Type
        {
            get { return _imgSeverity_Type; }
            set
            {
                if (value != _imgSeverity_Type)
                {
                    _imgSeverity_Type = value;
                    NotifyPropertyChanged("imgSeverity_Type");
                }
            }
        }

        public string? LblSubtitle_Text
        {
            get { return _lblSubtitle_Text; }
            set
            {
                if (value != _lblSubtitle_Text)
                {
                    _lblSubtitle_Text = value;
                    NotifyPropertyChanged("LblSubtitle_Text");
                }
            }
        }

        public HighlightedMessage? lblMessage_Text
        {
            get { return _lblMessage_Text; }
            set
            {
                if (value != _lblMessage_Text)
                {
                    _lblMessage_Text = value;
                    NotifyPropertyChanged("lblMessage_Text");
                }
            }
        }

        public string? lblHeader_Text
        {
            get { return _lblHeader_Text; }
            set
            {
                if (value != _lblHeader_Text)
                {
                    _lblHeader_Text = value;
                    NotifyPropertyChanged("lblHeader_Text");
                }
            }
        }

        public bool                         DisableAnimation
        {
            get { return _disableAnimation; }
            set
            {
                if (value != _disableAnimation)
                {
                    _disableAnimation = value;
                    NotifyPropertyChanged("DisableAnimation");
                }
            }
        }

        /// <summary>
        /// Copied from the message's ShowCloseButton flag at the end of ShowV2Message.
        /// </summary>
        public bool                         btnCloseButton_Visible
        {
            get { return _btnCloseButton_Visible; }
            set
            {
                if (value != _btnCloseButton_Visible)
                {
                    _btnCloseButton_Visible = value;
                    NotifyPropertyChanged("btnCloseButton_Visible");
                }
            }
        }

        public bool                         lblTime_Visible
        {
            get { return _lblTime_Visible; }
            set
            {
                if (value != _lblTime_Visible)
                {
                    _lblTime_Visible = value;
                    NotifyPropertyChanged("lblTime_Visible");
                }
            }
        }

        public string                       lblTime_Text
        {
            get { return _lblTime_Text; }
            set
            {
                if (value != _lblTime_Text)
                {
                    _lblTime_Text = value;
                    NotifyPropertyChanged("lblTime_Text");
                }
            }
        }

        public bool                         ShowBorders
        {
            get { return _ShowBorders; }
            set
            {
                if (value != _ShowBorders)
                {
                    _ShowBorders = value;
                    NotifyPropertyChanged("ShowBorders");
                }
            }
        }

        /// <summary>
        /// CenterOnMC comes from the message itself, while CenterOnScreen is derived from the event
        /// type. Only ShowModalIPM turns CenterOnScreen on.
        /// </summary>
        public bool                         CenterOnMC
        {
            get { return _CenterOnMC; }
            set
            {
                if (value != _CenterOnMC)
                {
                    _CenterOnMC = value;
                    NotifyPropertyChanged("CenterOnMC");
                }
            }
        }

        public bool                         CenterOnScreen
        {
            get { return _centerOnScreen; }
            set
            {
                if(value != _centerOnScreen)
                {
                    _centerOnScreen = value;
                    NotifyPropertyChanged("CenterOnScreen");
                }
            }
        }

        public bool                         pnlNotification_Visible
        {
            get { return _pnlNotification_Visible; }
            set
            {
                if (value != _pnlNotification_Visible)
                {
                    _pnlNotification_Visible = value;
                    NotifyPropertyChanged("pnlNotification_Visible");
                }
            }
        }

        public bool                         pnlMessageCamera_Visible
        {
            get { return _pnlMessageCamera_Visible; }
            set
            {
                if (value != _pnlMessageCamera_Visible)
                {
                    _pnlMessageCamera_Visible = value;
                    NotifyPropertyChanged("pnlMessageCamera_Visible");
                }
            }
        }

        public bool                         pnlAskUpdateTime_Visible
        {
            get { return _pnlAskUpdateTime_Visible; }
            set
            {
                if (value != _pnlAskUpdateTime_Visible)
                {
                    _pnlAskUpdateTime_Visible = value;
                    NotifyPropertyChanged("pnlAskUpdateTime_Visible");
                }
            }
        }

        public bool                         pnlShowScanReport_Visible
        {
            get { return _pnlShowScanReport_Visible; }
            set
            {
                if (value != _pnlShowScanReport_Visible)
                {
                    _pnlShowScanReport_Visible = value;
                    NotifyPropertyChanged("pnlShowScanReport_Visible");
                }
            }
        }

        public bool                         pnlEnableProtection_Visible
        {
            get { return _pnlEnableProtection_Visible; }
            set
            {
                if (value != _pnlEnableProtection_Visible)
                {
                    _pnlEnableProtection_Visible = value;
                    NotifyPropertyChanged("pnlEnableProtection_Visible");
                }
            }
        }

        public bool                         pnlMessageVPNNetDetect_Visible
        {
            get { return _pnlMessageVPNNetDetect_Visible; }
            set
            {
                if (value != _pnlMessageVPNNetDetect_Visible)
                {
                    _pnlMessageVPNNetDetect_Visible = value;
                    NotifyPropertyChanged("pnlMessageVPNNetDetect_Visible");
                }
            }
        }

        public bool                         pnlVPNEnableProtection_Visible
        {
            get { return _pnlVPNEnableProtection_Visible; }
            set
            {
                if (value != _pnlVPNEnableProtection_Visible)
                {
                    _pnlVPNEnableProtection_Visible = value;
                    NotifyPropertyChanged("pnlVPNEnableProtection_Visible");
                }
            }
        }

        /// <summary>
        /// VpnNetDetectApply toggles the three VPN status panels. The connecting panel shows while
        /// the request runs, then either the connected or the failed panel replaces it.
        /// </summary>
        public bool                         pnlVPNStatusConnecting_Visible
        {
            get { return _pnlVPNStatusConnecting_Visible; }
            set
            {
                if (value != _pnlVPNStatusConnecting_Visible)
                {
                    _pnlVPNStatusConnecting_Visible = value;
                    NotifyPropertyChanged("pnlVPNStatusConnecting_Visible");
                }
            }
        }

        public bool                         pnlVPNStatusConnected_Visible
        {
            get { return _pnlVPNStatusConnected_Visible; }
            set
            {
                if (value != _pnlVPNStatusConnected_Visible)
                {
                    _pnlVPNStatusConnected_Visible = value;
                    NotifyPropertyChanged("pnlVPNStatusConnected_Visible");
                }
            }
        }

        public bool                         pnlVPNStatusFailed_Visible
        {
            get { return _pnlVPNStatusFailed_Visible; }
            set
            {
                if (value != _pnlVPNStatusFailed_Visible)
                {
                    _pnlVPNStatusFailed_Visible = value;
                    NotifyPropertyChanged("pnlVPNStatusFailed_Visible");
                }
            }
        }

        public string?                      lblVpnError
        {
            get { return _lblVpnError; }
            set
            {
                if (value != _lblVpnError)
                {
                    _lblVpnError = value;
                    NotifyPropertyChanged("lblVpnError");
                }
            }
        }

        public string?                      lblVpnConnected_Text
        {
            get { return _lblVpnConnected_Text; }
            set
            {
                if (value != _lblVpnConnected_Text)
                {
                    _lblVpnConnected_Text = value;
                    NotifyPropertyChanged("lblVpnConnected_Text");
                }
            }
        }

        public bool                         btnApply_Enabled
        {
            get { return _btnApply_Enabled; }
            set
            {
                if (value != _btnApply_Enabled)
                {
                    _btnApply_Enabled = value;
                    NotifyPropertyChanged("btnApply_Enabled");
                }
            }
        }

        /// <summary>
        /// Caption of the left button. It starts as the packet's LeftButtonName, becomes the
        /// connect label for connect choices and becomes the close label after a VPN attempt.
        /// </summary>
        public string?                      btnApply_Text
        {
            get { return _btnApply_Text; }
            set
            {
                if (value != _btnApply_Text)
                {
                    _btnApply_Text = value;
                    NotifyPropertyChanged("btnApply_Text");
                }
            }
        }

        public string?                      btnSettings_Text
        {
            get { return _btnSettings_Text; }
            set
            {
                if (value != _btnSettings_Text)
                {
                    _btnSettings_Text = value;
                    NotifyPropertyChanged("btnSettings_Text");
                }
            }
        }

        /// <summary>
        /// The comparison is by reference, so changing items inside the same list raises no
        /// notification. Only assigning a different list does.
        /// </summary>
        public List<CamMicRadioModel>?      lstCamMicRadios
        {
            get { return _lstCamMicRadios; }
            set
            {
                if (value != _lstCamMicRadios)
                {
                    _lstCamMicRadios = value;
                    NotifyPropertyChanged("lstCamMicRadios");
                }
            }
        }

        public HighlightedMessage?          lblVisit_Text
        {
            get { return _lblVisit_Text; }
            set
            {
                if (value != _lblVisit_Text)
                {
                    _lblVisit_Text = value;
                    NotifyPropertyChanged("lblVisit_Text");
                }
            }
        }

        /// <summary>
        /// Holds the visit action string taken from the camera/microphone packet's visit message.
        /// </summary>
        public string?                      btnVisit_Param
        {
            get { return _btnVisit_Param; }
            set
            {
                if (value != _btnVisit_Param)
                {
                    _btnVisit_Param = value;
                    NotifyPropertyChanged("btnVisit_Param");
                }
            }
        }

        public List<VPNNetDetectModel>?     lstVPNNetDetectRadios
        {
            get { return _lstVPNNetDetectRadios; }
            set
            {
                if (value != _lstVPNNetDetectRadios)
                {
                    _lstVPNNetDetectRadios = value;
                    NotifyPropertyChanged("lstVPNNetDetectRadios");
                }
            }
        }

        /// <summary>
        /// The selected VPN radio. Changing it also rewrites btnApply_Text: the connect label for
        /// EnableProtection or AlwaysEnableProtection, and the packet's LeftButtonName for any
        /// other choice.
        /// </summary>
        public VPNNetDetectModel?           lstVPNNetDetectRadios_Selected
        {
            get { return _lstVPNNetDetectRadios_Selected; }
            set
            {
                if (value != _lstVPNNetDetectRadios_Selected)
                {
                    _lstVPNNetDetectRadios_Selected = value;
                    NotifyPropertyChanged("lstVPNNetDetectRadios_Selected");

                    // Example: selecting an item whose ID is AlwaysEnableProtection sets the
                    // JID_MC_BTN_VPN_CONNECT string. Then selecting a different item restores
                    // LeftButtonName.
                    if (lstVPNNetDetectRadios_Selected.ID == ActionID.EnableProtection || lstVPNNetDetectRadios_Selected.ID == ActionID.AlwaysEnableProtection)
                    {
                        btnApply_Text = ResourceMgr.Instance.GetStringValue("JID_MC_BTN_VPN_CONNECT", "");
                    }
                    else if (_vpnNetDetectIPM != null)
                    {
                        btnApply_Text = _vpnNetDetectIPM.LeftButtonName;
                    }
                }
            }
        }

        /// <summary>
        /// Token tuples copied from the message's TokensProperties. This is a plain field with no
        /// change notification, and only each tuple's Item1 is used here, as extra text to
        /// highlight.
        /// </summary>
        public List<Tuple<string, string, string>>? HighlightedTextTokens;

        public List<AskUpdateTimeButtonModel>?  lstAskUpdateTimeButtons
        {
            get { return _lstAskUpdateTimeButtons; }
            set
            {
                if (value != _lstAskUpdateTimeButtons)
                {
                    _lstAskUpdateTimeButtons = value;
                    NotifyPropertyChanged("lstAskUpdateTimeButtons");
                }
            }
        }

        public bool                             pnlAskUpdateTimePickTime_Visible
        {
            get { return _pnlAskUpdateTimePickTime_Visible; }
            set
            {
                if (value != _pnlAskUpdateTimePickTime_Visible)
                {
                    _pnlAskUpdateTimePickTime_Visible = value;
                    NotifyPropertyChanged("pnlAskUpdateTimePickTime_Visible");
                }
            }
        }

        /// <summary>
        /// The chosen number of hours as a string, matching a PickTimeItem.Hours value such as "1"
        /// or "48". It is reset to "1", the first entry of lstPickTime, whenever the picker opens.
        /// </summary>
        public string?                          lstHours_Value
        {
            get { return _lstHours_Value; }
            set
            {
                if (value != _lstHours_Value)
                {
                    _lstHours_Value = value;
                    NotifyPropertyChanged("lstHours_Value");
                }
            }
        }

        public List<PickTimeItem>?              lstPickTime
        {
            get { return _lstPickTime; }
            set
            {
                if (value != _lstPickTime)
                {
                    _lstPickTime = value;
                    NotifyPropertyChanged("lstPickTime");
                }
            }
        }

        public string?                          chkDontShowAgain_Text
        {
            get { return _chkDontShowAgain_Text; }
            set
            {
                if (value != _chkDontShowAgain_Text)
                {
                    _chkDontShowAgain_Text = value;
                    NotifyPropertyChanged("chkDontShowAgain_Text");
                }
            }
        }

        /// <summary>
        /// Bound to the don't-show-again checkbox. ScanReportExecute and EnableProtectionExecute
        /// report its current value through the backing field.
        /// </summary>
        public bool                              chkDontShowAgain_Checked
        {
            get { return _chkDontShowAgain_Checked; }
            set
            {
                if (value != _chkDontShowAgain_Checked)
                {
                    _chkDontShowAgain_Checked = value;
                    NotifyPropertyChanged("chkDontShowAgain_Checked");
                }
            }
        }

        public string?                          btnViewReport_Text
        {
            get { return _btnViewReport_Text; }
            set
            {
                if (value != _btnViewReport_Text)
                {
                    _btnViewReport_Text = value;
                    NotifyPropertyChanged("btnViewReport_Text");
                }
            }
        }

        public string?                          btnDismiss_Text
        {
            get { return _btnDismiss_Text; }
            set
            {
                if (value != _btnDismiss_Text)
                {
                    _btnDismiss_Text = value;
                    NotifyPropertyChanged("btnDismiss_Text");
                }
            }
        }

        public string?                          btnEnableProtection_Text
        {
            get { return _btnEnableProtection_Text; }
            set
            {
                if (value != _btnEnableProtection_Text)
                {
                    _btnEnableProtection_Text = value;
                    NotifyPropertyChanged("btnEnableProtection_Text");
                }
            }
        }

        /// <summary>
        /// The link button is shown only when the notification packet has a UrlButtonAction item,
        /// and hidden otherwise.
        /// </summary>
        public bool                             btnNotificationLink_Visible
        {
            get { return _btnNotificationLink_Visible; }
            set
            {
                if (value != _btnNotificationLink_Visible)
                {
                    _btnNotificationLink_Visible = value;
                    NotifyPropertyChanged("btnNotificationLink_Visible");
                }
            }
        }

        public string?                          btnNotificationLink_Text
        {
            get { return _btnNotificationLink_Text; }
            set
            {
                if (value != _btnNotificationLink_Text)
                {
                    _btnNotificationLink_Text = value;
                    NotifyPropertyChanged("btnNotificationLink_Text");
                }
            }
        }

        public string?                          btnNotificationLink_Url
        {
            get { return _btnNotificationLink_Url; }
            set
            {
                if (value != _btnNotificationLink_Url)
                {
                    _btnNotificationLink_Url = value;
                    NotifyPropertyChanged("btnNotificationLink_Url");
                }
            }
        }

        /// <summary>
        /// Commands bound by the view. The constructor builds each one around this instance.
        /// </summary>
        public ICommand?                        btnVisitAction { get; set; }
        public ICommand?                        btnCamMicApply_Click { get; set; }
        public ICommand?                        btnCamMicSettings_Click { get; set; }
        public ICommand?                        btnAskUpdateTime_Click { get; set; }
        public ICommand?                        btnAskUpdateTimePickTime_Click { get; set; }
        public ICommand?                        btnVPNNetDetectApply_Click { get; set; }
        public ICommand?                        btnVPNNetDetectSettings_Click { get; set; }

        public ICommand?                        btnScanReport_Click { get; set; }
        public ICommand?                        btnEnableProtection_Click { get; set; }
        public ICommand?                        btnNotificationLink_Click { get; set; }
        
        #region Members

        /// <summary>
        /// Backing fields for the bindable properties above. Some action methods read
        /// _chkDontShowAgain_Checked directly instead of going through its property.
        /// </summary>
        private MessageSeverity                 _imgSeverity_Type;

        private string?                         _lblSubtitle_Text;
        private HighlightedMessage?             _lblMessage_Text;
        private string?                         _lblHeader_Text;
        private bool                            _disableAnimation;
        private bool                            _btnCloseButton_Visible;
        private bool                            _lblTime_Visible;
        private string?                         _lblTime_Text;
        private bool                            _ShowBorders;
        private bool                            _CenterOnMC;
        private bool                            _centerOnScreen;

        private bool                            _pnlNotification_Visible;

        private bool                            _pnlMessageCamera_Visible;

        private bool                            _pnlAskUpdateTime_Visible;

        private bool                            _pnlShowScanReport_Visible;
        private bool                            _pnlEnableProtection_Visible;

        private bool                            _pnlMessageVPNNetDetect_Visible;
        private bool                            _pnlVPNEnableProtection_Visible;
        private bool                            _pnlVPNStatusConnecting_Visible;
        private bool                            _pnlVPNStatusConnected_Visible;
        private bool                            _pnlVPNStatusFailed_Visible;
        private string?                         _lblVpnError;
        private string?                         _lblVpnConnected_Text;

        private bool                            _btnApply_Enabled;
        private string?                         _btnApply_Text;
        private string?                         _btnSettings_Text;

        private List<CamMicRadioModel>?         _lstCamMicRadios;
        private HighlightedMessage?             _lblVisit_Text;
        private string?                         _btnVisit_Param;

        private List<VPNNetDetectModel>?        _lstVPNNetDetectRadios;
        private VPNNetDetectModel?              _lstVPNNetDetectRadios_Selected;

        private List<AskUpdateTimeButtonModel>? _lstAskUpdateTimeButtons;
        private bool                            _pnlAskUpdateTimePickTime_Visible;
        private string?                         _lstHours_Value;
        private List<PickTimeItem>?             _lstPickTime;

        private string?                         _chkDontShowAgain_Text;
        private bool                            _chkDontShowAgain_Checked;
        private string?                         _btnViewReport_Text;
        private string?                         _btnDismiss_Text;

        private string?                         _btnEnableProtection_Text;

        private bool                            _btnNotificationLink_Visible;
        private string?                         _btnNotificationLink_Text;
        private string?                         _btnNotificationLink_Url;

        /// <summary>
        /// The message being shown and its decoded packet. Each ShowV2Message call fills _ipm and
        /// at most one of the packet fields. btnClose_Clicked and the action methods test these
        /// fields for null to tell which kind of message is on screen.
        /// </summary>
        private InProductMessageV2              _ipm;
        private CamMicIPM                       _camMicIPM;
        private VPNNetDetectIPM                 _vpnNetDetectIPM;
        private AskUpdateTimeIPM                _ipmAskUpdateTime;

        private ShowScanReportIPM               _ipmShowScanReport;
        private ShowEnableProtectionIPM         _ipmShowEnabledProtection;

        private NotificationIPM                 _ipmNotification;

        /// <summary>
        /// Text for the connected label. ConnectToVPN builds it on a worker thread, and the
        /// Dispatcher.Invoke callback later reads it on the UI thread.
        /// </summary>
        private string?                         _connectedMessage;
        #endregion

        /// <summary>
        /// returns false when failed to read the message.
        /// </summary>
        public bool ShowV2Message(InProductMessageV2 message, bool disableAnimation)
        {
            // Only ShowScanReport and ShowEnableProtection set this. It becomes the third argument
            // of the main HighlightedMessage built after the branch.
            bool usesLinks = false;

            DisableAnimation = disableAnimation;
            // Stored before branching, because every action method later reads this message and
            // rewrites its PrivateData.
            _ipm = message;

            // Camera and microphone detection share one panel. The packet constructor decodes
            // PrivateData, and each UIItem becomes a CamMicRadioModel whose Duration
            // btnClose_Clicked may later overwrite.
            if (_ipm.EventType == EventType.CameraDetection || _ipm.EventType == EventType.MicrophoneDetection)
            {
                pnlMessageCamera_Visible = true;
                _camMicIPM = new CamMicIPM(_ipm.PrivateData);
                lstCamMicRadios = _camMicIPM.UIItems.Select(ui => CamMicRadioModel.From(ui)).ToList();
                btnApply_Text = _camMicIPM.LeftButtonName;
                btnSettings_Text = _camMicIPM.RightButtonName;
                // The visit line highlights the single phrase given by the packet and passes false
                // as the third argument. btnVisit_Param keeps the packet's action string for the
                // visit command.
                lblVisit_Text = new HighlightedMessage(_camMicIPM.VisitMessageText,
                                                        new List<string>() { _camMicIPM.VisitMessageHighLightedText }, false);
                btnVisit_Param = _camMicIPM.VisitMessageAction;
            }

            else if (_ipm.EventType == EventType.AskUpdateTime)
            {
                pnlAskUpdateTime_Visible = true;
                // This packet type is filled by GetPacket rather than by its constructor.
                _ipmAskUpdateTime = new AskUpdateTimeIPM();
                _ipmAskUpdateTime.GetPacket(_ipm.PrivateData);
                lstAskUpdateTimeButtons = _ipmAskUpdateTime.UIItems.Select(ui => AskUpdateTimeButtonModel.From(ui, btnAskUpdateTime_Click)).ToList();
                // The PickATime item's Data gives the largest offer in hours, and BuildTimesCombo
                // turns it into the dropdown entries. First throws if the packet has no PickATime
                // item.
                lstPickTime = BuildTimesCombo(_ipmAskUpdateTime.UIItems.First(ui => ui.ID == ActionID.PickATime).Data);
                // Preselects one hour, which is always the first entry BuildTimesCombo produces.
                lstHours_Value = "1";
            }

            else if (_ipm.EventType == EventType.ShowScanReport)
            {
                usesLinks = true;
                pnlShowScanReport_Visible = true;
                _ipmShowScanReport = new ShowScanReportIPM();
                _ipmShowScanReport.GetPacket(_ipm.PrivateData);
                List<UIItem> itemsIPM = _ipmShowScanReport.UIItems;
                // Items are looked up by ActionID. A missing item yields null text, and a missing
                // DontShowNextTime item leaves the checkbox unchecked through the ?? false
                // fallback.
                chkDontShowAgain_Text = itemsIPM.FirstOrDefault(ui => ui.ID == ActionID.DontShowNextTime)?.Text;
                chkDontShowAgain_Checked = itemsIPM.FirstOrDefault(ui => ui.ID == ActionID.DontShowNextTime)?.Selected ?? false;
                btnViewReport_Text = itemsIPM.FirstOrDefault(ui => ui.ID == ActionID.ViewScanReport)?.Text;
                btnDismiss_Text = itemsIPM.FirstOrDefault(ui => ui.ID == ActionID.Dismiss)?.Text;
            }

            else if (_ipm.EventType == EventType.NetDetector)
            {
                pnlMessageVPNNetDetect_Visible = true;
                _vpnNetDetectIPM = new VPNNetDetectIPM(_ipm.PrivateData);
                lstVPNNetDetectRadios = _vpnNetDetectIPM.UIItems.Select(ui => VPNNetDetectModel.From(ui)).ToList();
                btnApply_Text = _vpnNetDetectIPM.LeftButtonName;
                btnSettings_Text = _vpnNetDetectIPM.RightButtonName;
                // Picks the item the packet marks Selected, or else the first item. Assigning
                // through the property runs its setter, which may replace the btnApply_Text just
                // set from LeftButtonName with the connect label.
                lstVPNNetDetectRadios_Selected = lstVPNNetDetectRadios.FirstOrDefault(i => i.Selected) ?? lstVPNNetDetectRadios.FirstOrDefault()!;
            }


            else if (_ipm.EventType == EventType.ShowEnableProtection)
            {
                usesLinks = true;
                pnlEnableProtection_Visible = true;
                _ipmShowEnabledProtection = new ShowEnableProtectionIPM();
                _ipmShowEnabledProtection.GetPacket(_ipm.PrivateData);
                List<UIItem> itemsIPM = _ipmShowEnabledProtection.UIItems;
                chkDontShowAgain_Text = itemsIPM.FirstOrDefault(ui => ui.ID == ActionID.DontShowNextTime)?.Text;
                chkDontShowAgain_Checked = itemsIPM.FirstOrDefault(ui => ui.ID == ActionID.DontShowNextTime)?.Selected ?? false;
                btnEnableProtection_Text = itemsIPM.FirstOrDefault(ui => ui.ID == ActionID.EnableProtection)?.Text;
                btnDismiss_Text = itemsIPM.FirstOrDefault(ui => ui.ID == ActionID.Dismiss)?.Text;
            }

            else if (_ipm.EventType == EventType.ShowTrayIPM || _ipm.EventType == EventType.ShowModalIPM)
            {
                // Only the modal variant is centered on the screen. The tray variant leaves
                // CenterOnScreen false.
                CenterOnScreen = _ipm.EventType == EventType.ShowModalIPM;
                pnlNotification_Visible = true;
                _ipmNotification = new NotificationIPM();

                // This is the only branch that checks decoding. A failed GetPacket returns false
                // before any header field is filled.
                if (!_ipmNotification.GetPacket(_ipm.PrivateData))
                {
                    Logger.Instance.Error("Failed to create NotificationIPM packet from PrivateData", false);
                    return false;
                }

                // Reading UIItems can throw, so it is wrapped. An exception is logged and leaves
                // items null, and the next check turns that into a false return.
                List<UIItem>? items = null;
                try
                {
                    items = _ipmNotification.UIItems;
                }
                catch (Exception e)
                {
                    Logger.Instance.Error(e.ToString(), false);
                }

                if (items == null)
                {
                    Logger.Instance.Error("NotificationIPM.UIItems failed", false);
                    return false;
                }

                // The item's Text becomes the button caption and its Data is stored as
                // btnNotificationLink_Url.
                UIItem? l = items.FirstOrDefault(x => x.ID == ActionID.UrlButtonAction);
                if (l != null)
                {
                    btnNotificationLink_Visible = true;
                    btnNotificationLink_Text = l.Text!;
                    btnNotificationLink_Url = l.Data;
                }
                else
                {
                    btnNotificationLink_Visible = false;
                }
            }

            else
            {
                // Unrecognised event types stop here, before the header, severity or window
                // options are set.
                return false;
            }

            // Common fields for every recognised type. They are set after the branch, so the
            // notification's early returns leave them untouched.
            lblHeader_Text = _ipm.DialogTitle;
            HighlightedTextTokens = _ipm.TokensProperties;
            // Appends Item1 of each token tuple to the message object's own HighLightedText list.
            // The message is therefore modified in place before being handed to
            // HighlightedMessage.
            _ipm.HighLightedText.AddRange(HighlightedTextTokens.Select(p => p.Item1).ToList());
            lblMessage_Text = new HighlightedMessage(_ipm.Message, _ipm.HighLightedText, usesLinks);
            LblSubtitle_Text = _ipm.DialogSubtitle;
            lblTime_Visible = _ipm.ShowTime;
            // The time is formatted only when it is shown. Otherwise lblTime_Text keeps its
            // previous value.
            if (_ipm.ShowTime)
                lblTime_Text = CommonHelper.DateTimeToDisplayFormat(_ipm.Time);

            // The icon depends on severity, feature and event type together; see FromSevrity.
            imgSeverity_Type = FromSevrity(_ipm.Severity, _ipm.FeatureType, _ipm.EventType);

            btnCloseButton_Visible = _ipm.ShowCloseButton;
            ShowBorders = _ipm.ShowBorders;
            CenterOnMC = _ipm.CenterOnMC;

            return true;
        }

        /// <summary>
        /// Starts false. MessageShown sets it once the shown step completes without an exception
        /// from the event send.
        /// </summary>
        public bool MessageIsShown = false;
        /// <summary>
        /// Called after the dialog is displayed. The two try blocks are independent, so a registry
        /// failure in the automated-test hook is logged and the Presented event is still attempted.
        /// </summary>
        public void MessageShown()
        {
            try
            {
                // With automated tests enabled, the message ID is written to one registry value
                // for modal messages and to another for tray messages. Other event types write
                // nothing.
                if (AutoTestsMgr.Enabled)
                {
                    if (_ipm.EventType == EventType.ShowModalIPM)
                    {
                        RegHelper.SetValue(GlobalVar.AntiVirusRootKey, GlobalVar.AutoTestIPMModalRegKeyName, _ipm.ID);
                    }
                    else if (_ipm.EventType == EventType.ShowTrayIPM)
                    {
                        RegHelper.SetValue(GlobalVar.AntiVirusRootKey, GlobalVar.AutoTestIPMTrayRegKeyName, _ipm.ID);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("MessageShown - Failed to set AutoTestsMgr reg key: " + e.ToString(), false);
            }

            try
            {
                if (_ipm.EventType == EventType.ShowTrayIPM || _ipm.EventType == EventType.ShowModalIPM)
                {
                    // Only the two notification types send the shown (Presented) event. MessageIsShown
                    // becomes true only if that send does not throw. Other types set it with no
                    // send.
                    MessagesDataAccess.SendWSAEventFromIPM(EventAction.Presented, _ipm);
                }

                MessageIsShown = true;
            }
            catch (Exception e)
            {
                Logger.Instance.Error("MessageShown - Failed to send WSA Event: " + e.ToString(), false);
            }
        }

        /// <summary>
        /// Builds the hour options: five fixed entries (1, 2, 4, 6 and 12 hours), then one entry
        /// per whole day up to data hours. For "72", maxDays is 3 and entries for 24, 48 and 72
        /// hours are added. For "30", integer division gives one day. For anything under 24, only
        /// the fixed entries remain.
        /// </summary>
        private List<PickTimeItem> BuildTimesCombo(string data)
        {
            // data must be a decimal integer. int.Parse throws on anything else, and the exception
            // propagates out of ShowV2Message.
            int maxHours = int.Parse(data);
            List<PickTimeItem> list = new List<PickTimeItem>();
            list.Add(new PickTimeItem() { Hours = "1", Name = ResourceMgr.Instance.GetTokendStringValue("JID_MSG_OPTION_ASKUPDATETIME_X_HOURS", new List<string> { "1" }, "")});
            list.Add(new PickTimeItem() { Hours = "2", Name = ResourceMgr.Instance.GetTokendStringValue("JID_MSG_OPTION_ASKUPDATETIME_X_HOURS", new List<string> { "2" }, "") });
            list.Add(new PickTimeItem() { Hours = "4", Name = ResourceMgr.Instance.GetTokendStringValue("JID_MSG_OPTION_ASKUPDATETIME_X_HOURS", new List<string> { "4" }, "")});
            list.Add(new PickTimeItem() { Hours = "6", Name = ResourceMgr.Instance.GetTokendStringValue("JID_MSG_OPTION_ASKUPDATETIME_X_HOURS", new List<string> { "6" }, "") });
            list.Add(new PickTimeItem() { Hours = "12", Name = ResourceMgr.Instance.GetTokendStringValue("JID_MSG_OPTION_ASKUPDATETIME_X_HOURS", new List<string> { "12" }, "")});
            int maxDays = maxHours / 24;
            for(int i = 1; i <= maxDays; i++)
            {
                // Hours carries the total as a string (i*24), which becomes lstHours_Value when
                // chosen. Name is a localized day label with i as its token.
                list.Add(new PickTimeItem() { Hours = (i*24).ToString(), Name = ResourceMgr.Instance.GetTokendStringValue("JID_MSG_OPTION_ASKUPDATETIME_X_DAYS", new List<string> {i.ToString()}, "") });
            }

            return list;
        }
        

        /// <summary>
        /// Maps report severity to the icon. None and Bullet show no icon, Normal is OK, Low is
        /// Attention and High is Problem. Medium is Attention except for a VPNFeature NetDetector
        /// message, which gets VPN_Attention. For example, Medium with VPNFeature and
        /// CameraDetection still yields Attention.
        /// </summary>
        private MessageSeverity     FromSevrity(ReportSeverity severity, FeatureType featureType, EventType eventType)
        {
           switch (severity)
            {       
                case ReportSeverity.None: return MessageSeverity.None;
                case ReportSeverity.Normal: return MessageSeverity.OK;
                case ReportSeverity.Low: return MessageSeverity.Attention;
                case ReportSeverity.Medium:
                    if(featureType == FeatureType.VPNFeature && eventType == EventType.NetDetector)
                    {
                        return MessageSeverity.VPN_Attention;
                    }
                    return MessageSeverity.Attention;
                case ReportSeverity.High: return MessageSeverity.Problem;
                case ReportSeverity.Bullet:  return MessageSeverity.None;
                default: return MessageSeverity.None;
            }
        }
        public void Closing()
        {
        }

        /// <summary>
        /// The close button dismisses through whichever packet is set. Scan report and
        /// enable-protection report a Dismiss choice, a notification reports Dismiss, and
        /// camera/microphone reports forced durations. Each of these paths raises
        /// CloseWindowRequest itself. For ask-update-time and net-detector messages this method
        /// does nothing.
        /// </summary>
        public void btnClose_Clicked()
        {
            if (_ipmShowScanReport != null)
            {
                ScanReportExecute("Dismiss");
            }

            if (_ipmShowEnabledProtection != null)
            {
                EnableProtectionExecute("Dismiss");
            }

            if (_ipmNotification != null)
            {
                NotificationDismissExecute();
            }

            if (_camMicIPM != null)
            {
                // Dismiss:  Cam and Mic durations = -2, "Dismiss"
                this.lstCamMicRadios?.ForEach(i => { i.Duration = -2; });
                // CamMicApply serializes the radios with the overwritten durations, reports them
                // and closes the window.
                CamMicApply();
            }
        }

        /// <summary>
        /// Closes the dialog without reporting any user choice.
        /// </summary>
        internal void Timeout()
        {
            Logger.Instance.Trace("MessageV2 timed out (per args). closing...");
            CloseWindowRequest?.Invoke(null, null);
        }
        /// <summary>
        /// Opens the given url through CommonHelper.VisitMS. Unlike the other actions, it does not
        /// raise CloseWindowRequest.
        /// </summary>
        internal void VisitAction(string url)
        {
            CommonHelper.VisitMS(url);
        }

        /// <summary>
        /// Writes the current radio states back into the camera/microphone packet, replaces the
        /// message's PrivateData with its JSON, reports it and closes. If no camera/microphone
        /// message is loaded, it returns without closing.
        /// </summary>
        internal void CamMicApply()
        {
            if (_ipm == null || _camMicIPM == null)
            {
                return;
            }
            MessagesDataAccess messageDal = new MessagesDataAccess();
            _camMicIPM.UIItems = this.lstCamMicRadios.Select(r => r.ToUIItem()).ToList();
            _ipm.PrivateData = _camMicIPM.ToJson();
         
            messageDal.ReportUserActionsV2(_ipm);
            this.CloseWindowRequest?.Invoke(null, null);
        }

        /// <summary>
        /// Opens the privacy exclusion page of the management console, then closes without
        /// reporting a choice.
        /// </summary>
        internal void CamMicSettings()
        {
            ManagementConsoleServices.ShowPrivacyExclusion();
            this.CloseWindowRequest?.Invoke(null, null);
        }

        /// <summary>
        /// Runs synchronously and blocks its caller, which is why VpnNetDetectApply calls it on a
        /// worker thread. It reads the VPN settings policy from the local features service, asks
        /// for a connection to the policy's recommended location and returns the service's result.
        /// Every failure path returns ResultOk false with a localized text, and the exception path
        /// also sets High severity.
        /// </summary>
        private ReportLineEx ConnectToVPN()
        {
            try
            {

                // The factory connects over a named pipe on the local machine. The using block
                // disposes it once the synchronous call has returned.
                using (var features_svc_chanel = new ChannelFactory<IFeaturesService>(
                    new NetNamedPipeBinding("NetPipeBindingControlCenter"),
                    new EndpointAddress("net.pipe://localhost/Jalvivik.ControlCenter.Net/FeaturesService")))
                {
                    // The behavior is added before CreateChannel, because endpoint behaviors take
                    // effect when the channel is built.
                    features_svc_chanel.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());
                    var features_svc = features_svc_chanel.CreateChannel();

                    if (features_svc == null)
                    {
                        return new ReportLineEx { ResultOk = false, Text = ResourceMgr.Instance.GetStringValue("JID_MC_MSG_VPN_INTERNAL_ERROR", "") };
                    
                    }

                    Logger.Instance.Trace("ConnectToVPN: Invoking GetPolicies...");
                    // Requests only the VPN settings sub-type. The first policy string returned is
                    // used and any others are ignored.
                    List<string> vpnPolicies = features_svc.GetPolicies(FeatureType.VPNFeature, new List<string>() { Protocol.VPN.SubTypeVPNSettings });
                    if (vpnPolicies == null || vpnPolicies.Count == 0)
                    {
                        return new ReportLineEx { ResultOk = false, Text = ResourceMgr.Instance.GetStringValue("JID_MC_MSG_VPN_INTERNAL_ERROR", "") };
                    }

                    VPNSettingsPolicyPacket vpnPolicy = new VPNSettingsPolicyPacket(vpnPolicies.ElementAt(0));

                    // The request records that it was triggered by an in-product message action
                    // and carries the message ID.
                    var vpnPacket = new VPNScanRequestPacket(Protocol.RequestedByIPMAction, _ipm.ID);
                    // Built before the connect call, so _connectedMessage is set even when the
                    // connection fails, and the callback copies it to lblVpnConnected_Text either
                    // way. Example: a location with city Paris and country France gives the token
                    // "Paris, France".
                    _connectedMessage = ResourceMgr.Instance.GetTokendStringValue("JID_MC_LABEL_VPN_CONNECTED_F", new List<string>() { vpnPolicy.RecommendedLocation.CityName + ", " + vpnPolicy.RecommendedLocation.CountryName }, "");

                    vpnPacket.Location = vpnPolicy.RecommendedLocation;

                    Logger.Instance.Trace("ConnectToVPN: Invoking ScanNowSync...");
                    return features_svc.ScanNowSync(FeatureType.VPNFeature, _ipm.ID, vpnPacket.ToJson()); 
                }
            }
            catch (Exception e)
            {
                // Only the exception message is logged. Control then falls through to the generic
                // connect-failed result below.
                Logger.Instance.Error("ConnectToVPN: Error:" + e.Message, true);
            }

            return new ReportLineEx {  ResultOk = false, Severity = ReportSeverity.High, Text = ResourceMgr.Instance.GetStringValue("JID_MSG_VPN_CONNECT_FAILED_MESSAGE", "") };
        }

        /// <summary>
        /// Apply for the net-detector dialog works in two steps. On the first click with a connect
        /// choice selected, it switches to the connecting view and connects in the background,
        /// after which the button reads Close. Any other choice is reported and the dialog closes.
        /// </summary>
        internal void VpnNetDetectApply()
        {
            if (_ipm == null || _vpnNetDetectIPM == null)
            {
                return;
            }

            // pnlVPNEnableProtection_Visible marks which step this is. It is false on the first
            // click and stays true afterwards, so the connect runs at most once per dialog.
            if (pnlVPNEnableProtection_Visible == false && lstVPNNetDetectRadios.Count > 0 && (lstVPNNetDetectRadios_Selected.ID == ActionID.EnableProtection || lstVPNNetDetectRadios_Selected.ID == ActionID.AlwaysEnableProtection))
            {
                pnlMessageVPNNetDetect_Visible = false;
                pnlVPNEnableProtection_Visible = true;
                pnlVPNStatusConnecting_Visible = true;
                // Disabling the button blocks further clicks while the connection attempt runs.
                btnApply_Enabled = false;

                // The connection runs on a thread-pool thread and the task is not awaited. The
                // method returns at once while the attempt continues.
                _ = Task.Run(() =>
                {
                    ReportLineEx res = ConnectToVPN();
                    // All property changes after the attempt are made on the UI thread through the
                    // application dispatcher.
                    System.Windows.Application.Current.Dispatcher.Invoke(delegate
                    {
                        lblVpnConnected_Text = _connectedMessage;
                        
                        pnlVPNStatusConnecting_Visible = false;
                        // Exactly one outcome panel ends up visible. Example: ResultOk false hides
                        // the connecting and connected panels, shows the failed panel with
                        // res.Text and switches the icon to Problem.
                        pnlVPNStatusConnected_Visible = res.ResultOk;
                        pnlVPNStatusFailed_Visible = !pnlVPNStatusConnected_Visible;
                        if (pnlVPNStatusFailed_Visible) 
                        {
                            lblVpnError = res.Text;
                        }

                        // The apply button is re-enabled as a Close button. Clicking it now
                        // reaches the else branch, which with a connect choice still selected
                        // reports nothing and only closes.
                        btnApply_Text = ResourceMgr.Instance.GetStringValue("JID_MC_BUTTON_CLOSE", "");
                        btnApply_Enabled = true;
                        if (res.ResultOk)
                        {
                            imgSeverity_Type = MessageSeverity.OK;
                        }
                        else
                        {
                            imgSeverity_Type = MessageSeverity.Problem;
                        }
                    });
                });
            }
            else
            {
                MessagesDataAccess messageDal = new MessagesDataAccess();
                // Connect choices are never reported in this branch. With an empty radio list
                // nothing is reported either, and the dialog simply closes.
                if (lstVPNNetDetectRadios.Count > 0 && lstVPNNetDetectRadios_Selected.ID != ActionID.EnableProtection && lstVPNNetDetectRadios_Selected.ID != ActionID.AlwaysEnableProtection)
                {
                    // Marks only the radio chosen in the view as Selected, compared by reference,
                    // before converting the models back to packet items.
                    this.lstVPNNetDetectRadios.ForEach(i => { i.Selected = (i == lstVPNNetDetectRadios_Selected); });
                    _vpnNetDetectIPM.UIItems = this.lstVPNNetDetectRadios.Select(r => r.ToUIItem()).ToList();
                    _ipm.PrivateData = _vpnNetDetectIPM.ToJson();
                    messageDal.ReportUserActionsV2(_ipm);
                }

                this.CloseWindowRequest?.Invoke(null, null);
            }
        }

        /// <summary>
        /// Opens the VPN settings in the management console, then closes without reporting a
        /// choice.
        /// </summary>
        internal void VpnNetDetectSettings()
        {
            ManagementConsoleServices.ShowVPNSettings();
            this.CloseWindowRequest?.Invoke(null, null);
        }

        /// <summary>
        /// Handles the ask-update-time buttons. PickATime only reveals the hour picker and reports
        /// nothing. Any other id becomes the single selected button and is reported. The dialog
        /// then closes, except for LearnMore, which keeps it open after reporting.
        /// </summary>
        internal void AskUpdateTimeExecute(ActionID id)
        {
            if (_ipm == null || _ipmAskUpdateTime == null)
            {
                return;
            }
            if (id == ActionID.PickATime)
            {
                // If PickATime is already marked Selected, the click is ignored and the picker is
                // left as it is.
                if (lstAskUpdateTimeButtons.First(btn => btn.ID == id).Selected == true)
                    return;

                pnlAskUpdateTimePickTime_Visible = true;
                lstHours_Value = "1";
                
                return;
            }


            // Clearing every button first keeps exactly one button Selected in the reported
            // packet. First throws if id matches none of the buttons.
            foreach(var btn in lstAskUpdateTimeButtons)
            {
                btn.Selected = false;
            }
            lstAskUpdateTimeButtons.First(btn => btn.ID == id).Selected = true;


            MessagesDataAccess messageDal = new MessagesDataAccess();
            _ipmAskUpdateTime.UIItems = this.lstAskUpdateTimeButtons.Select(r => r.ToUIItem()).ToList();
            _ipm.PrivateData = _ipmAskUpdateTime.ToJson();
            messageDal.ReportUserActionsV2(_ipm);

            if(id != ActionID.LearnMore)
                this.CloseWindowRequest?.Invoke(null, null);
        }

        /// <summary>
        /// Confirms the hour picker. It marks PickATime as the only selected button, stores the
        /// picked hours on it, reports and closes. It has no null check, so an ask-update-time
        /// message must already be shown through ShowV2Message.
        /// </summary>
        internal void AskUpdateTimePickTimeExecute()
        {
            foreach (var btn in lstAskUpdateTimeButtons)
            {
                btn.Selected = false;
            }
            var btnSelected = lstAskUpdateTimeButtons.First(btn => btn.ID == ActionID.PickATime);
            btnSelected.Selected = true;
            // Example: choosing the two-day entry makes lstHours_Value "48", which is copied here
            // as TimeInhours.
            btnSelected.TimeInhours = lstHours_Value;



            MessagesDataAccess messageDal = new MessagesDataAccess();
            _ipmAskUpdateTime.UIItems = this.lstAskUpdateTimeButtons.Select(r => r.ToUIItem()).ToList();
            _ipm.PrivateData = _ipmAskUpdateTime.ToJson();
            messageDal.ReportUserActionsV2(_ipm);
            this.CloseWindowRequest?.Invoke(null, null);
        }

        /// <summary>
        /// Reports the scan-report choice. action is compared with the literals "ViewReport" and
        /// "Dismiss", and any other string reports neither. Example: "Dismiss" with the checkbox
        /// ticked selects DontShowNextTime and Dismiss and clears ViewScanReport. First needs all
        /// three items to be in the packet.
        /// </summary>
        internal void ScanReportExecute(string action)
        {
            List<UIItem> itemsIPM = _ipmShowScanReport.UIItems;
            // Clearing all items first means only the three items set below can be reported as
            // Selected.
            foreach (var itemIPM in itemsIPM)
            {
                itemIPM.Selected = false;
            }
            itemsIPM.First(i => i.ID == ActionID.DontShowNextTime).Selected = _chkDontShowAgain_Checked;
            itemsIPM.First(i => i.ID == ActionID.ViewScanReport).Selected = action == "ViewReport";
            itemsIPM.First(i => i.ID == ActionID.Dismiss).Selected = action == "Dismiss";
            _ipmShowScanReport.UIItems = itemsIPM;

            _ipm.PrivateData = _ipmShowScanReport.ToJson();

            MessagesDataAccess messageDal = new MessagesDataAccess();
            messageDal.ReportUserActionsV2(_ipm);

            this.CloseWindowRequest?.Invoke(null, null);
        }

        /// <summary>
        /// Same scheme as ScanReportExecute, with "EnableProtection" in place of "ViewReport".
        /// btnClose_Clicked passes "Dismiss".
        /// </summary>
        internal void EnableProtectionExecute(string action)
        {
            List<UIItem> itemsIPM = _ipmShowEnabledProtection.UIItems;
            foreach (var itemIPM in itemsIPM)
            {
                itemIPM.Selected = false;
            }
            itemsIPM.First(i => i.ID == ActionID.DontShowNextTime).Selected = _chkDontShowAgain_Checked;
            itemsIPM.First(i => i.ID == ActionID.EnableProtection).Selected = action == "EnableProtection";
            itemsIPM.First(i => i.ID == ActionID.Dismiss).Selected = action == "Dismiss";

            _ipmShowEnabledProtection.UIItems = itemsIPM;

            _ipm.PrivateData = _ipmShowEnabledProtection.ToJson();

            MessagesDataAccess messageDal = new MessagesDataAccess();
            messageDal.ReportUserActionsV2(_ipm);

            this.CloseWindowRequest?.Invoke(null, null);
        }

        /// <summary>
        /// Opens the URL as the logged-in user before any check, so the link opens even when no
        /// notification is loaded. It then marks UrlButtonAction as selected and reports it.
        /// Reporting errors are logged and swallowed. The dialog closes on both the early-return
        /// path and the normal path.
        /// </summary>
        internal void NotificationUrlExecute(string url)
        {
            CommonHelper.OpenURLAsLoggedUser(url);

            if (_ipm == null || _ipmNotification == null)
            {
                this.CloseWindowRequest?.Invoke(null, null);
                return;
            }

            try
            {
                MessagesDataAccess messageDal = new MessagesDataAccess();
                var itemsIPM = _ipmNotification.UIItems;
                itemsIPM.First(x => x.ID == ActionID.UrlButtonAction).Selected = true;
                _ipmNotification.UIItems = itemsIPM;
                _ipm.PrivateData = _ipmNotification.ToJson();
                messageDal.ReportUserActionsV2(_ipm);
            }
            catch(Exception e)
            {
                Logger.Instance.Error(e, false);
            }

            this.CloseWindowRequest?.Invoke(null, null);
        }

        /// <summary>
        /// Marks the Dismiss item as selected and reports it. Errors there are logged and the
        /// dialog still closes. If no notification is loaded, it returns without closing.
        /// </summary>
        internal void NotificationDismissExecute()
        {
            if (_ipm == null || _ipmNotification == null)
            {
                return;
            }

            try
            {
                MessagesDataAccess messageDal = new MessagesDataAccess();
                var itemsIPM = _ipmNotification.UIItems;
                itemsIPM.First(x => x.ID == ActionID.Dismiss).Selected = true;
                _ipmNotification.UIItems = itemsIPM;
                _ipm.PrivateData = _ipmNotification.ToJson();
                messageDal.ReportUserActionsV2(_ipm);
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e, false);
            }

            this.CloseWindowRequest?.Invoke(null, null);
        }

        /// <summary>
        /// An empty name, the default, tells bindings that all properties have changed.
        /// </summary>
        protected void NotifyPropertyChanged(string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
