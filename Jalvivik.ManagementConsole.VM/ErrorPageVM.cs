/*
 * Drives an error page that shows one of several panels: a generic services error, a
 * pending-reboot error, or a missing-features or missing-product warning. A caller picks the mode
 * through ShowPendingReboot, ShowMissingFeatures or ShowMissingProduct, each of which sets a
 * private flag and then calls Show. PrepareToShow reads those flags to choose which panels are
 * visible and which header, description and contact button to show, and PrepareToHide clears them
 * again. The two command classes hold a back-reference to the view model and forward Execute to
 * its internal RebootNow and SupportLink methods. The contact button uses a string-parameter relay
 * command that opens the support page's URL.
 */
using Jalvivik.Common;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.SupportPageCDLP;
using System;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM
{
    public class ErrorPageVM : BaseVM
    {

        /// <summary>
        /// Created once in the constructor and exposed through read-only properties, so a binding
        /// always sees the same command instance.
        /// </summary>
        private readonly ICommand _btnRebootNow_Click;
        private readonly ICommand _btnSupportLink_Click;
        private readonly ICommand _btnEmail_Click;

        #region Properties

        public ICommand btnRebootNow_Click
        {
            get { return _btnRebootNow_Click; }
        }

        public ICommand btnSupportLink_Click
        {
            get { return _btnSupportLink_Click; }
        }

        public ICommand btnEmail_Click
        {
            get { return _btnEmail_Click; }
        }

        private Boolean _pnlGenericError_Visible;
        private Boolean _pnlPendingRebootError_Visible;
        private Boolean _pnlMissingFeatures_Visible;
        private Boolean _pnlMissingProduct_Visible;
        private Boolean _pnlWorkingHours_Visible;
        private String _lblOnlineAddress_Text;
        private String _lblEmail_Text;
        private String _lblPhone_Text;
        private String _lblWorkingHours_Text;
        /// <summary>
        /// Copied from InteractivityVM.Instance.RequestedScanMode on every PrepareToShow, so it
        /// tracks the scan mode requested at show time rather than at construction.
        /// </summary>
        private Boolean _lblErrorMessage_ScanViewerMode;
        private Boolean _pnlWarning_Visible;
        private String _lblHeader_Text;
        private String _lblSubtitle_Text;
        private String _lblDescription_Text;
        private String _btnContact_Text;
        /// <summary>
        /// Holds the GeneralHelp URL from the support page; ContactExecute receives a string and
        /// opens it if it is not empty.
        /// </summary>
        private String _btnContact_Param;
        private Boolean _btnContact_Visible;
        private Boolean _btnRebootNow_Visible;
        private Boolean _pnlDescription_Visible;

        /// <summary>
        /// Every bindable property below follows one pattern: the setter raises
        /// NotifyPropertyChanged only when the new value differs, so assigning the same value again
        /// does not refresh the view.
        /// </summary>
        public Boolean pnlGenericError_Visible
        {
            get { return _pnlGenericError_Visible; }
            set
            {
                if (value != _pnlGenericError_Visible)
                {
                    _pnlGenericError_Visible = value;
                    NotifyPropertyChanged("pnlGenericError_Visible");
                }
            }
        }

        public Boolean pnlPendingRebootError_Visible
        {
            get { return _pnlPendingRebootError_Visible; }
            set
            {
                if (value != _pnlPendingRebootError_Visible)
                {
                    _pnlPendingRebootError_Visible = value;
                    NotifyPropertyChanged("pnlPendingRebootError_Visible");
                }
            }
        }

        public Boolean pnlMissingFeatures_Visible
        {
            get { return _pnlMissingFeatures_Visible; }
            set
            {
                if (value != _pnlMissingFeatures_Visible)
                {
                    _pnlMissingFeatures_Visible = value;
                    NotifyPropertyChanged("pnlMissingFeatures_Visible");
                }
            }
        }

        public Boolean pnlMissingProduct_Visible
        {
            get { return _pnlMissingProduct_Visible; }
            set
            {
                if (value != _pnlMissingProduct_Visible)
                {
                    _pnlMissingProduct_Visible = value;
                    NotifyPropertyChanged("pnlMissingProduct_Visible");
                }
            }
        }

        public Boolean pnlWorkingHours_Visible
        {
            get { return _pnlWorkingHours_Visible; }
            set
            {
                if (value != _pnlWorkingHours_Visible)
                {
                    _pnlWorkingHours_Visible = value;
                    NotifyPropertyChanged("pnlWorkingHours_Visible");
                }
            }
        }

        public String lblOnlineAddress_Text
        {
            get { return _lblOnlineAddress_Text; }
            set
            {
                if (value != _lblOnlineAddress_Text)
                {
                    _lblOnlineAddress_Text = value;
                    NotifyPropertyChanged("lblOnlineAddress_Text");
                }
            }
        }

        public String lblEmail_Text
        {
            get { return _lblEmail_Text; }
            set
            {
                if (value != _lblEmail_Text)
                {
                    _lblEmail_Text = value;
                    NotifyPropertyChanged("lblEmail_Text");
                }
            }
        }

        public String lblPhone_Text
        {
            get { return _lblPhone_Text; }
            set
            {
                if (value != _lblPhone_Text)
                {
                    _lblPhone_Text = value;
                    NotifyPropertyChanged("lblPhone_Text");
                }
            }
        }

        public String lblWorkingHours_Text
        {
            get { return _lblWorkingHours_Text; }
            set
            {
                if (value != _lblWorkingHours_Text)
                {
                    _lblWorkingHours_Text = value;
                    NotifyPropertyChanged("lblWorkingHours_Text");
                }
            }
        }

        public Boolean lblErrorMessage_ScanViewerMode
        {
            get { return _lblErrorMessage_ScanViewerMode; }
            set
            {
                if (value != _lblErrorMessage_ScanViewerMode)
                {
                    _lblErrorMessage_ScanViewerMode = value;
                    NotifyPropertyChanged("lblErrorMessage_ScanViewerMode");
                }
            }
        }

        public Boolean pnlWarning_Visible
        {
            get { return _pnlWarning_Visible; }
            set
            {
                if (value != _pnlWarning_Visible)
                {
                    _pnlWarning_Visible = value;
                    NotifyPropertyChanged("pnlWarning_Visible");
                }
            }
        }

        public String lblHeader_Text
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

        public String lblSubtitle_Text
        {
            get { return _lblSubtitle_Text; }
            set
            {
                if (value != _lblSubtitle_Text)
                {
                    _lblSubtitle_Text = value;
                    NotifyPropertyChanged("lblSubtitle_Text");
                }
            }
        }

        public String lblDescription_Text
        {
            get { return _lblDescription_Text; }
            set
            {
                if (value != _lblDescription_Text)
                {
                    _lblDescription_Text = value;
                    NotifyPropertyChanged("lblDescription_Text");
                }
            }
        }

        public String btnContact_Text
        {
            get { return _btnContact_Text; }
            set
            {
                if (value != _btnContact_Text)
                {
                    _btnContact_Text = value;
                    NotifyPropertyChanged("btnContact_Text");
                }
            }
        }

        public String btnContact_Param
        {
            get { return _btnContact_Param; }
            set
            {
                if (value != _btnContact_Param)
                {
                    _btnContact_Param = value;
                    NotifyPropertyChanged("btnContact_Param");
                }
            }
        }

        public Boolean btnContact_Visible
        {
            get { return _btnContact_Visible; }
            set
            {
                if (value != _btnContact_Visible)
                {
                    _btnContact_Visible = value;
                    NotifyPropertyChanged("btnContact_Visible");
                }
            }
        }

        public Boolean btnRebootNow_Visible
        {
            get { return _btnRebootNow_Visible; }
            set
            {
                if (value != _btnRebootNow_Visible)
                {
                    _btnRebootNow_Visible = value;
                    NotifyPropertyChanged("btnRebootNow_Visible");
                }
            }
        }

        public Boolean pnlDescription_Visible
        {
            get { return _pnlDescription_Visible; }
            set
            {
                if (value != _pnlDescription_Visible)
                {
                    _pnlDescription_Visible = value;
                    NotifyPropertyChanged("pnlDescription_Visible");
                }
            }
        }

        /// <summary>
        /// Unlike the three read-only commands, this is a settable auto-property; the constructor
        /// assigns a RelayCommand&lt;String&gt; bound to ContactExecute.
        /// </summary>
        public ICommand btnContact_Click { get; set; }

        #endregion

        /// <summary>
        /// Builds the three button commands with a back-reference to this instance, so executing
        /// them calls back into RebootNow, SupportLink and the email path.
        /// </summary>
        public ErrorPageVM(BaseVM parent) : base(parent, ViewMode.View)
        {
            _btnRebootNow_Click = new ErrorPageRebootNowCommand(this);
            _btnSupportLink_Click = new ErrorPageSupportLinkCommand(this);
            _btnEmail_Click = new ErrorPageEmailCommand(this);

            btnContact_Click = new RelayCommand<String>(ContactExecute);
        }

        /// <summary>
        /// Returns quietly on a null or empty URL, and any exception from opening the URL is logged
        /// and not rethrown, so a failed launch never reaches the UI.
        /// </summary>
        private void ContactExecute(String url)
        {
            if (String.IsNullOrEmpty(url))
            {
                return;
            }

            try
            {
                CommonHelper.OpenURLAsLoggedUser(url);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
            }
        }

        public override void PrepareToShow()
        {
            lblErrorMessage_ScanViewerMode = InteractivityVM.Instance.RequestedScanMode;

            // The generic panel is shown only when no specific flag is set. For example, after
            // ShowMissingProduct alone the values are generic=false, reboot=false, features=false,
            // product=true.
            pnlGenericError_Visible = !_pendingRebootMode && !_missingFeatures && !_missingProduct;
            pnlPendingRebootError_Visible = _pendingRebootMode;
            pnlMissingFeatures_Visible = _missingFeatures;
            pnlMissingProduct_Visible = _missingProduct;

            // The warning panel covers both the missing-features and missing-product cases; a
            // pending reboot alone leaves it hidden.
            pnlWarning_Visible = pnlMissingFeatures_Visible || pnlMissingProduct_Visible;

            // The branches are checked in order, generic first and then reboot. If both the reboot
            // flag and a missing flag are set, the reboot texts win, but the missing panel and the
            // warning panel stay visible.
            if (pnlGenericError_Visible)
            {
                lblHeader_Text = Resx("JID_MC_HEADER_ERROR_SERVICES");
                pnlDescription_Visible = true;
                lblDescription_Text = Resx("JID_MC_DETAILS_ERROR_SERVICES", GlobalVar.PRODUCT_NAME);
                btnContact_Visible = true;
            }
            else if (pnlPendingRebootError_Visible)
            {
                // A pending reboot hides the contact button; the Reboot Now button takes its place
                // further down.
                lblHeader_Text = Resx("JID_MC_TITLE_ERROR_REBOOT_REQUIRED");
                pnlDescription_Visible = true;
                lblDescription_Text = Resx("JID_MC_INFO_ERROR_REBOOT_REQUIRED");
                btnContact_Visible = false;
            }
            else
            {
                // Missing features and missing product share one header and description, and both
                // keep the contact button.
                lblHeader_Text = Resx("JID_MC_HEADER_ERROR_FEATURES");
                pnlDescription_Visible = true;
                lblDescription_Text = Resx("JID_MC_DETAILS_ERROR_FEATURES");
                btnContact_Visible = true;
            }

            // The subtitle is the same in every mode, so it is set after the branch.
            lblSubtitle_Text = Resx("JID_MC_SUBTITLE_ERROR_RESTART");

            // Builds the support page with ProductType.SuiteProduct and a null second argument; its
            // GeneralHelp entry supplies the text and target of the contact button.
            SupportPageCDLP supportPage = ProductSupportHelper.BuildTheSupportPage(ProductType.SuiteProduct, null, true);

            // The contact text and URL are overwritten on every show, whichever mode is active.
            btnContact_Text = supportPage.GeneralHelp.Name;
            btnContact_Param = supportPage.GeneralHelp.URL;

            // Falls back to a fixed English label when the support page supplies no name; the URL
            // is not replaced, so the button can still carry an empty parameter, which
            // ContactExecute ignores.
            if(String.IsNullOrEmpty(btnContact_Text))
            {
                btnContact_Text = "Go to Support";
            }

            // The Reboot Now button is visible exactly when the pending-reboot panel is.
            btnRebootNow_Visible = (pnlPendingRebootError_Visible);

            // Logs the number of seconds between now and the DateTime returned by GetUpTime,
            // together with the service status, as a warning entry on every show.
            Logger.Instance.Warn("Time elapsed since the system was started:" + (DateTime.Now - CommonHelper.GetUpTime()).TotalSeconds);
            Logger.Instance.Warn("Control Center SRV status:" + ServiceHelper.GetStatus(GlobalVar.CNTLCTRS_SRV_NAME));
        }

        /// <summary>
        /// Sets the pending-reboot flag before calling Show, so it is already in place when
        /// PrepareToShow reads it. The flag stays set until PrepareToHide runs.
        /// </summary>
        public void ShowPendingReboot()
        {
            _pendingRebootMode = true;
            Show( true );
        }

        /// <summary>
        /// Flags accumulate: calling this after ShowPendingReboot without hiding the page first
        /// leaves both flags set.
        /// </summary>
        public void ShowMissingFeatures()
        {
            _missingFeatures = true;
            Show( true );
        }

        public void ShowMissingProduct()
        {
            _missingProduct = true;
            Show( true );
        }

        /// <summary>
        /// Clears the reboot, missing-feature and missing-product flags when the page is hidden.
        /// </summary>
        public override void PrepareToHide()
        {
            _pendingRebootMode = false;
            _missingFeatures = false;
            _missingProduct = false;
        }

        /// <summary>
        /// Mode flags written only by the Show* methods and PrepareToHide, and read by
        /// PrepareToShow.
        /// </summary>
        private Boolean _pendingRebootMode;
        private Boolean _missingFeatures;
        private Boolean _missingProduct;

        /// <summary>
        /// Writes a trace entry first, so the log records the request before the restart is issued.
        /// </summary>
        internal void RebootNow()
        {
            Logger.Instance.Trace("Rebooting...");
            CommonHelper.Restart(0);
        }

        /// <summary>
        /// Opens whatever lblOnlineAddress_Text holds at the moment of the click.
        /// </summary>
        internal void SupportLink()
        {
            CommonHelper.OpenURLAsLoggedUser( lblOnlineAddress_Text );
        }

        internal void EmailLink()
        {
            String target = lblEmail_Text;

            // Adds the mailto: scheme only when the text does not already contain it, so a value
            // that already carries the scheme is passed unchanged.
            if ( !target.Contains("mailto:") )
            {
                target = "mailto:" + target;
            }

            CommonHelper.OpenDefaultMailerAsLoggedUser( target );
        }
    }

    /// <summary>
    /// Wraps RebootNow as an ICommand. CanExecute always returns true, so the button's enabled
    /// state is controlled only through btnRebootNow_Visible.
    /// </summary>
    public class ErrorPageRebootNowCommand : ICommand
    {
        #region Private members

        private readonly ErrorPageVM vm;

        #endregion

        #region Constructor

        public ErrorPageRebootNowCommand( ErrorPageVM _obj )
        {
            vm = _obj;
        }

        #endregion

        #region ICommand interface

        /// <summary>
        /// The add and remove accessors are empty because CanExecute never changes, so subscribers
        /// never need to be told.
        /// </summary>
        event EventHandler ICommand.CanExecuteChanged { add { } remove { } }

        bool ICommand.CanExecute( object parameter )
        {
            return true;
        }

        void ICommand.Execute( object parameter )
        {
            vm.RebootNow();
        }

        #endregion
    }

    /// <summary>
    /// Same shape as the reboot command, but it forwards to SupportLink and ignores the command
    /// parameter.
    /// </summary>
    public class ErrorPageSupportLinkCommand : ICommand
    {
        #region Private members

        private readonly ErrorPageVM vm;

        #endregion

        #region Constructor

        public ErrorPageSupportLinkCommand( ErrorPageVM _obj )
        {
            vm = _obj;
        }

        #endregion

        #region ICommand interface

        event EventHandler ICommand.CanExecuteChanged { add { } remove { } }

        bool ICommand.CanExecute( object parameter )
        {
            return true;
        }

        void ICommand.Execute( object parameter )
        {
            vm.SupportLink();
        }

        #endregion
    }
}
