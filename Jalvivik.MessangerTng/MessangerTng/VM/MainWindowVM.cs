/*
 * View model for a main window that shows one of several panels: an embedded browser page, a
 * reboot prompt, a plain message, a restart or shutdown countdown, or a navigation-failed notice.
 * Each Show method sets the panel visibility flags, the texts and the window size. Every property
 * setter raises PropertyChanged only when the value actually changes. The constructor builds four
 * commands around this instance; the countdown commands only set flags that the next TimerTick
 * acts on, and TimerTick then raises CloseWindowRequest. Timeout raises the same event directly.
 */
using System.ComponentModel;
using System.Windows;
using System.Xml.Serialization;
using System;
using Jalvivik.ObjectModule.Messages;
using Jalvivik.Messanger.DA;
using Jalvivik.Common;
using System.Windows.Input;

namespace Jalvivik.MessangerTng.VM
{
    public class MainWindowVM : INotifyPropertyChanged
    {
        /// <summary>
        /// Address for the embedded browser, set only by Show. Assigning the same address again
        /// raises no change.
        /// </summary>
        private string _browserMessage_Source;
        public string browserMessage_Source 
        {
            get { return _browserMessage_Source; }
            set
            {
                if (value != _browserMessage_Source)
                {
                    _browserMessage_Source = value;
                    NotifyPropertyChanged("browserMessage_Source");
                }
            }
        }

        /// <summary>
        /// Outer window size. Show derives it from the browser size; the message, reboot and
        /// countdown views fix it at 400 by 180.
        /// </summary>
        private int _wndMain_Width;
        public int wndMain_Width
        {
            get { return _wndMain_Width; }
            set
            {
                if (value != _wndMain_Width)
                {
                    _wndMain_Width = value;
                    NotifyPropertyChanged("wndMain_Width");
                }
            }
        }

        private int _wndMain_Height;
        public int wndMain_Height
        {
            get { return _wndMain_Height; }
            set
            {
                if (value != _wndMain_Height)
                {
                    _wndMain_Height = value;
                    NotifyPropertyChanged("wndMain_Height");
                }
            }
        }

        /// <summary>
        /// Browser area size taken from the message's DialogWidth and DialogHeight in Show.
        /// </summary>
        private int _wndBrowser_Width;
        public int wndBrowser_Width
        {
            get { return _wndBrowser_Width; }
            set
            {
                if (value != _wndBrowser_Width)
                {
                    _wndBrowser_Width = value;
                    NotifyPropertyChanged("wndBrowser_Width");
                }
            }
        }

        private int _wndBrowser_Height;
        public int wndBrowser_Height
        {
            get { return _wndBrowser_Height; }
            set
            {
                if (value != _wndBrowser_Height)
                {
                    _wndBrowser_Height = value;
                    NotifyPropertyChanged("wndBrowser_Height");
                }
            }
        }

        /// <summary>
        /// Copied from the message's SlideInAnimation flag.
        /// </summary>
        private bool _bSlideAnimation;
        public bool bSlideAnimation
        {
            get { return _bSlideAnimation; }
            set
            {
                if (value != _bSlideAnimation)
                {
                    _bSlideAnimation = value;
                    NotifyPropertyChanged("bSlideAnimation");
                }
            }
        }

        /// <summary>
        /// The panel flags do not exclude one another by themselves. Each Show method sets only the
        /// flags it lists, so ShowRebootMessage, for example, leaves pnlMessage_Visible and
        /// pnlCountdown_Visible as they were.
        /// </summary>
        private bool _pnlBrowser_Visible;
        public bool pnlBrowser_Visible 
        {
            get { return _pnlBrowser_Visible; }
            set
            {
                if (value != _pnlBrowser_Visible)
                {
                    _pnlBrowser_Visible = value;
                    NotifyPropertyChanged("pnlBrowser_Visible");
                }
            }
        }

        private bool _pnlRebootMessage_Visible;
        public bool pnlRebootMessage_Visible
        {
            get { return _pnlRebootMessage_Visible; }
            set
            {
                if (value != _pnlRebootMessage_Visible)
                {
                    _pnlRebootMessage_Visible = value;
                    NotifyPropertyChanged("pnlRebootMessage_Visible");
                }
            }
        }

        private bool _pnlMessage_Visible;
        public bool pnlMessage_Visible
        {
            get { return _pnlMessage_Visible; }
            set
            {
                if (value != _pnlMessage_Visible)
                {
                    _pnlMessage_Visible = value;
                    NotifyPropertyChanged("pnlMessage_Visible");
                }
            }
        }

        private bool _pnlNavigationFailed_Visible;
        public bool pnlNavigationFailed_Visible
        {
            get { return _pnlNavigationFailed_Visible; }
            set
            {
                if (value != _pnlNavigationFailed_Visible)
                {
                    _pnlNavigationFailed_Visible = value;
                    NotifyPropertyChanged("pnlNavigationFailed_Visible");
                }
            }
        }

        private bool _pnlCountdown_Visible;
        public bool pnlCountdown_Visible
        {
            get { return _pnlCountdown_Visible; }
            set
            {
                if (value != _pnlCountdown_Visible)
                {
                    _pnlCountdown_Visible = value;
                    NotifyPropertyChanged("pnlCountdown_Visible");
                }
            }
        }

        private bool _btnCancelCountdown_Visible;
        public bool btnCancelCountdown_Visible
        {
            get { return _btnCancelCountdown_Visible; }
            set
            {
                if (value != _btnCancelCountdown_Visible)
                {
                    _btnCancelCountdown_Visible = value;
                    NotifyPropertyChanged("btnCancelCountdown_Visible");
                }
            }
        }

        private string _btnCancel_Text;
        public string btnCancel_Text
        {
            get { return _btnCancel_Text; }
            set
            {
                if (value != _btnCancel_Text)
                {
                    _btnCancel_Text = value;
                    NotifyPropertyChanged("btnCancel_Text");
                }
            }
        }

        /// <summary>
        /// Raises no notification of its own. A change reformats lblCountdown_Text from
        /// _lblCountdown_Pattern, and that setter notifies. Setting the same value again leaves the
        /// text untouched, so on a fresh instance, where the field starts at 0, a countdown of 0
        /// seconds never sets the text.
        /// </summary>
        private int _lblCountdown_Value;
        public int lblCountdown_Value
        {
            get { return _lblCountdown_Value; }
            set
            {
                if (value != _lblCountdown_Value)
                {
                    _lblCountdown_Value = value;
                    // The seconds are the only format argument. A pattern containing {0} with the
                    // value 5 puts 5 in place of {0}.
                    lblCountdown_Text = string.Format(_lblCountdown_Pattern, _lblCountdown_Value);
                }
            }
        }

        /// <summary>
        /// Format string loaded by ShowCountdownMessage from the restart or the shutdown resource.
        /// </summary>
        private string _lblCountdown_Pattern;

        private string _lblCountdown_Text;
        public string lblCountdown_Text
        {
            get { return _lblCountdown_Text; }
            set
            {
                if (value != _lblCountdown_Text)
                {
                    _lblCountdown_Text = value;
                    NotifyPropertyChanged("lblCountdown_Text");
                }
            }
        }

        private string _lblRebootMessage_Text;
        public string lblRebootMessage_Text
        {
            get { return _lblRebootMessage_Text; }
            set
            {
                if (value != _lblRebootMessage_Text)
                {
                    _lblRebootMessage_Text = value;
                    NotifyPropertyChanged("lblRebootMessage_Text");
                }
            }
        }

        private string _lblMessage_Text;
        public string lblMessage_Text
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

        /// <summary>
        /// Dialog title, set only in Show from the message. The other views use LblSubtitle_Text
        /// through ShowHeader.
        /// </summary>
        private string _lblHeader_Text;
        public string lblHeader_Text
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

        /// <summary>
        /// Passed through from the disableAnimation argument of the reboot, message and countdown
        /// views.
        /// </summary>
        private bool _disableAnimation;
        public bool DisableAnimation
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

        private string _lblSubtitle_Text;
        public string LblSubtitle_Text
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

        /// <summary>
        /// Icon choice written only by ShowHeader from the severity name.
        /// </summary>
        private MessageSeverity _imgSeverity_Type;
        public MessageSeverity imgSeverity_Type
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

        /// <summary>
        /// Set only by ShowMessage; the other views leave it as it was.
        /// </summary>
        private bool _pnlSupportContact_Visible;
        public bool pnlSupportContact_Visible
        {
            get { return _pnlSupportContact_Visible; }
            set
            {
                if (value != _pnlSupportContact_Visible)
                {
                    _pnlSupportContact_Visible = value;
                    NotifyPropertyChanged("pnlSupportContact_Visible");
                }
            }
        }

        private bool _lnkVisitLocationPrivacy_Visible;
        public bool lnkVisitLocationPrivacy_Visible
        {
            get { return _lnkVisitLocationPrivacy_Visible; }
            set
            {
                if (value != _lnkVisitLocationPrivacy_Visible)
                {
                    _lnkVisitLocationPrivacy_Visible = value;
                    NotifyPropertyChanged("lnkVisitLocationPrivacy_Visible");
                }
            }
        }

        /// <summary>
        /// The constructor assigns these once, although the setters are public.
        /// </summary>
        public ICommand btnReboot_Click { get; set; }
        public ICommand lnkVisitLocationPrivacy_Click { get; set; }
        public ICommand btnCountdownOK_Click { get; set; }
        public ICommand btnCountdownCancel_Click { get; set; }

        /// <summary>
        /// Each command receives this instance so it can call back into it.
        /// </summary>
        public MainWindowVM()
        {
            btnReboot_Click = new RebootNowCommand(this);
            btnCountdownOK_Click = new CountdownOKCommand(this);
            btnCountdownCancel_Click = new CountdownCancelCommand(this);
            lnkVisitLocationPrivacy_Click = new VisitLocationPrivacyCommand(this);
        }

        public event EventHandler CloseWindowRequest;
        /// <summary>
        /// Closes with a trace only and, unlike a cancelled countdown, leaves the InteractivityVM
        /// flags unchanged.
        /// </summary>
        internal void Timeout()
        {
            Logger.Instance.Trace("MainWindow timed out (per args). closing...");
            CloseWindowRequest?.Invoke(null, null);
        }

        /// <summary>
        /// The message is the one InteractivityVM resolved from the service.
        /// </summary>
        public void Show(InProductMessage msg)
        {
            // The panels are switched before the checks, so a null or empty message throws with
            // the browser panel already visible and its size and address unchanged.
            pnlBrowser_Visible = true;
            pnlNavigationFailed_Visible = false;

            if( msg == null)
            {
                throw new Exception("Received Null from GetMessage");
            }

            if ( String.IsNullOrEmpty(msg.Content))
            {
                throw new Exception("Received empty ipm.content from GetMessage");
            }

            // Every occurrence of the token in the serialized text is replaced by *** before it is
            // traced.
            string msgstr = NewtonsoftHelper.SerializesObject(msg);
            if (!string.IsNullOrEmpty(msg.AuthToken))
                msgstr = msgstr.Replace(msg.AuthToken, "***");
            Logger.Instance.Trace(msgstr);

            lblHeader_Text = msg.DialogTitle;
            wndBrowser_Height = msg.DialogHeight;
            wndBrowser_Width = msg.DialogWidth;
            // Adds 4 to each dimension and 30 more to the height. For example, a 600 by 400
            // browser gives a 604 by 434 window.
            wndMain_Height = wndBrowser_Height + 4 + 30;
            wndMain_Width = wndBrowser_Width + 4;
            bSlideAnimation = msg.SlideInAnimation;

            string url = msg.Content;

            // Append screen dimensions to URL to let UI adapt to actual window size
            if ( msg.DialogHeight == -1 && msg.DialogWidth == -1)
            {
                string screenHeight = PrimaryScreenSize(true);
                string screenWidth = PrimaryScreenSize(false);
                url += url.Contains("?") ? "&" : "?";
                url += "screenHeight=" + screenHeight;
                url += "&";
                url += "screenWidth=" + screenWidth;
            }

            browserMessage_Source = url;                        
            
        }

        /// <summary>
        /// The primary screen's height or width, read in a method of its own so that Show runs
        /// where WPF's PresentationFramework is missing (tests under Mono) when no size is asked.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static string PrimaryScreenSize(bool height)
        {
            // SystemParameters gives doubles in device-independent units, and ToString formats
            // them with the current culture, so a fractional size keeps that culture's decimal
            // separator.
            return (height ? SystemParameters.PrimaryScreenHeight : SystemParameters.PrimaryScreenWidth).ToString();
        }

        /// <summary>
        /// The message arrives with the two-character sequences backslash-n and backslash-r, which
        /// become real line breaks before display. The message and countdown views do the same.
        /// </summary>
        public void ShowRebootMessage(string subTitle, string message, bool disableAnimation, string severity)
        {
            ShowHeader(subTitle, severity);
            pnlBrowser_Visible = false;
            pnlNavigationFailed_Visible = false;

            pnlRebootMessage_Visible = true;
            lblRebootMessage_Text = message.Replace("\\n", "\n").Replace("\\r", "\r");
            // Fixed size, whatever the browser dimensions were.
            wndMain_Width = 400;
            wndMain_Height = 180;
            DisableAnimation = disableAnimation;
        }

        public void ShowMessage(string subTitle, string message, bool disableAnimation, string severity, bool appendSupportContact, bool appendVisitLocationPrivacySettings)
        {
            ShowHeader(subTitle, severity);
            // These two flags are set only here; the reboot and countdown views leave them as they
            // were.
            pnlSupportContact_Visible = appendSupportContact;
            lnkVisitLocationPrivacy_Visible = appendVisitLocationPrivacySettings;
            pnlBrowser_Visible = false;
            pnlNavigationFailed_Visible = false;
            pnlRebootMessage_Visible = false;
            
            pnlMessage_Visible = true;
            lblMessage_Text = message.Replace("\\n", "\n").Replace("\\r", "\r");

            wndMain_Width = 400;
            wndMain_Height = 180;

            DisableAnimation = disableAnimation;
        }

        public void ShowCountdownMessage(string subTitle, string message, bool restart, int seconds, bool allowUserToCancel, bool disableAnimation, string severity)
        {
            ShowHeader(subTitle, severity);
            pnlBrowser_Visible = false;
            pnlNavigationFailed_Visible = false;
            pnlRebootMessage_Visible = false;
            pnlMessage_Visible = false;

            pnlCountdown_Visible = true;
            // Writes the same lblMessage_Text property that ShowMessage uses.
            lblMessage_Text = message.Replace("\\n", "\n").Replace("\\r", "\r"); ;
            wndMain_Width = 400;
            wndMain_Height = 180;
            // restart picks the restart resource strings for both the button and the countdown
            // pattern; otherwise the shutdown strings are used.
            btnCancel_Text = restart ?
                    ObjectModule.ResourceMgr.Instance.GetStringValue("JID_MSG_BUTTON_CANCEL_RESTART", "")
                    : ObjectModule.ResourceMgr.Instance.GetStringValue("JID_MSG_BUTTON_CANCEL_SHUTDOWN", "");
            _lblCountdown_Pattern = restart ?
                    ObjectModule.ResourceMgr.Instance.GetStringValue("JID_MSG_LABEL_COUNTDOWN_RESTART", "")
                    : ObjectModule.ResourceMgr.Instance.GetStringValue("JID_MSG_LABEL_COUNTDOWN_SHUTDOWN", "");
            // The pattern is already stored when lblCountdown_Value is set next, which matters
            // because that setter formats the pattern immediately.
            btnCancelCountdown_Visible = allowUserToCancel;
            lblCountdown_Value = seconds;

            DisableAnimation = disableAnimation;
        }

        /// <summary>
        /// Set by CountdownOK and CountdownCancel and never cleared here, so once set they decide
        /// every later tick while the countdown is visible.
        /// </summary>
        private bool _countdownUserOk;
        private bool _countdownUserCancel;
        /// <summary>
        /// Cancel is checked before OK. Otherwise the value counts down and stops at 1: starting
        /// from 3, ticks show 2, then 1, and later ticks change nothing. Ending the countdown at
        /// that point is not done here.
        /// </summary>
        public void TimerTick()
        {
            // Ticks while the countdown panel is hidden are ignored, and this also keeps the OK
            // and cancel flags from acting.
            if (pnlCountdown_Visible == false)
                return;

            if( _countdownUserCancel )
            {
                // Both flags on the shared InteractivityVM instance are cleared before the close
                // request, so anything that reads them during closing sees them off.
                InteractivityVM ivm = InteractivityVM.Instance;
                ivm.RestartOnClosing = false;
                ivm.ShutdownOnClosing = false;
                CloseWindowRequest?.Invoke(null, null);
                return;
            }

            if( _countdownUserOk )
            {
                CloseWindowRequest?.Invoke(null, null);
                return;
            }

            if( lblCountdown_Value > 1)
            {
                lblCountdown_Value--;
                return;
            }
        }

        /// <summary>
        /// Only records the choice; the next TimerTick with the countdown visible raises the close
        /// request.
        /// </summary>
        internal void CountdownOK()
        {
            _countdownUserOk = true;
        }

        /// <summary>
        /// Only records the choice; the next TimerTick clears the restart and shutdown flags and
        /// then closes.
        /// </summary>
        internal void CountdownCancel()
        {
            _countdownUserCancel = true;
        }

        /// <summary>
        /// The subtitle and severity given on the command line. The severity is a ReportSeverity
        /// name, shown as MessageV2VM shows it: Normal as OK, Low and Medium as Attention, High as
        /// Problem; any other or a missing name shows no icon.
        /// </summary>
        private void ShowHeader(string subTitle, string severity)
        {
            LblSubtitle_Text = subTitle;
            ObjectModule.ReportSeverity rs;
            // Parsing ignores case, so "high" matches High. A null, empty or unknown name becomes
            // None. A numeric string also parses, and a number with no matching case falls to the
            // default branch.
            if (!Enum.TryParse(severity, true, out rs))
            {
                rs = ObjectModule.ReportSeverity.None;
            }

            switch (rs)
            {
                case ObjectModule.ReportSeverity.Normal:
                    imgSeverity_Type = MessageSeverity.OK;
                    break;
                case ObjectModule.ReportSeverity.Low:
                case ObjectModule.ReportSeverity.Medium:
                    imgSeverity_Type = MessageSeverity.Attention;
                    break;
                case ObjectModule.ReportSeverity.High:
                    imgSeverity_Type = MessageSeverity.Problem;
                    break;
                default:
                    imgSeverity_Type = MessageSeverity.None;
                    break;
            }
        }

        internal void VisitLocationPrivacy()
        {
            CommonHelper.VisitMSPrivacyLocation();
        }

        /// <summary>
        /// Only swaps the browser panel for the failure panel; the title, size and address stay as
        /// Show set them.
        /// </summary>
        public void NavigationFailed()
        {
            pnlBrowser_Visible = false;
            pnlNavigationFailed_Visible = true;
        }

        internal void RebootNow()
        {
            Logger.Instance.Trace("Rebooting...");
            CommonHelper.Restart(0, "");    // Reboot right now
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// An empty name, the default, tells WPF bindings that all properties may have changed.
        /// </summary>
        protected void NotifyPropertyChanged(String propertyName = "")
        {
           if (PropertyChanged != null)
              PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
         }

    }
}
