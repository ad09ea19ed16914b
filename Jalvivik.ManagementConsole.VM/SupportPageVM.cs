using Jalvivik.Common;
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.SupportPageCDLP;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM
{
    public class SupportPageCDLPVM : BaseVM
    {
        /// <summary>
        /// Reads the CDLPSupportPage app setting. A missing or unparsable value gives false, so
        /// "True" enables the page and "yes" does not.
        /// </summary>
        public static bool EnablSupportPage
        {
            get
            {
                bool bEnablSupportPage = false;
                if (bool.TryParse(ConfigurationManager.AppSettings["CDLPSupportPage"], out bEnablSupportPage))
                {
                    return bEnablSupportPage;
                }
                else
                {
                    return false;
                }
            }
        }

        #region Properties

        private List<SupportLink> _supportLinks;
        /// <summary>
        /// One link per feature in the policy packet, each carrying the view that the main window
        /// maps to that feature.
        /// </summary>
        public List<SupportLink> SupportLinks { get { return _supportLinks; } set { if (_supportLinks != value) { _supportLinks = value; NotifyPropertyChanged("SupportLinks"); } } }

        private SupportLink _generalHelpLink;
        public SupportLink GeneralHelpLink { get { return _generalHelpLink; } set { if (value != _generalHelpLink) { _generalHelpLink = value; NotifyPropertyChanged("GeneralHelpLink"); } } } //aka_HelpLink
        
        private string _version;
        public string ProductVersion { get { return _version; } set { if (value != _version) { _version = value; NotifyPropertyChanged("ProductVersion"); } } }
        
        private string _productName;
        public string ProductName { get { return _productName; } set { if (value != _productName) { _productName = value; NotifyPropertyChanged("ProductName"); } } }
        
        private string _keyCode;
        public string KeyCode { get { return _keyCode; } set { if (value != _keyCode) { _keyCode = value; NotifyPropertyChanged("KeyCode"); } } }
        
        private SupportLink _termsAndConsitionsLink;
        public SupportLink TermsAndConsitionsLink { get { return _termsAndConsitionsLink; } set { if (value != _termsAndConsitionsLink) { _termsAndConsitionsLink = value; NotifyPropertyChanged("TermsAndConsitionsLink"); } } }
        
        private SupportLink _privacyPolicyLink;
        public SupportLink PrivacyPolicyLink { get { return _privacyPolicyLink; } set { if (value != _privacyPolicyLink) { _privacyPolicyLink = value; NotifyPropertyChanged("PrivacyPolicyLink"); } } }
        
        private string _copyright;
        public string Copyright { get { return _copyright; } set { if (value != _copyright) { _copyright = value; NotifyPropertyChanged("Copyright"); } } }

        private bool _pnlUnderConstruction_Visible;
        public bool pnlUnderConstruction_Visible { get { return _pnlUnderConstruction_Visible; } set { if (value != _pnlUnderConstruction_Visible) { _pnlUnderConstruction_Visible = value; NotifyPropertyChanged("pnlUnderConstruction_Visible"); } } }

        private bool _lblCopyPasteSuccessful_Visible;
        /// <summary>
        /// Shown after a copy and hidden again by InitializePage.
        /// </summary>
        public bool lblCopyPasteSuccessful_Visible { get { return _lblCopyPasteSuccessful_Visible; } set { if (value != _lblCopyPasteSuccessful_Visible) { _lblCopyPasteSuccessful_Visible = value; NotifyPropertyChanged("lblCopyPasteSuccessful_Visible"); } } }
        #endregion

        #region Commands
        public ICommand btnSupportLink_Click { get; set; }
        public ICommand btnCopyCode_Click { get; set; }
        #endregion

        public SupportPageCDLPVM(BaseVM parent) : base(parent, ViewMode.View)
        {
            // The command parameter is the URL or key code bound in the view.
            btnSupportLink_Click = new RelayCommand<string>(OpenUrlExecute);
            btnCopyCode_Click = new RelayCommand<string>(CopyCodeExecute);
        }

        private void OpenUrlExecute(string url)
        {
            // An empty or null URL does nothing.
            if (string.IsNullOrEmpty(url))
            {
                return;
            }

            try
            {
                // Any failure to open the URL is logged rather than passed to the caller.
                CommonHelper.OpenURLAsLoggedUser(url); // PUR-12281 Support page features are not getting opened when clicked on it.
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
            }
        }

        private void CopyCodeExecute(string keycode)
        {
            // The clipboard call goes through Dispatch, and the confirmation label is set right
            // after it.
            Dispatch(() => Clipboard.SetText(keycode));
            lblCopyPasteSuccessful_Visible = true;
        }

        public override void InitializePage()
        {
            // The copy confirmation from an earlier visit is hidden before the visit event is
            // sent.
            lblCopyPasteSuccessful_Visible = false;

            (new FeaturesDataAccess()).SendEvent(ExManagementConsoleServices.GetProductFeature(), ObjectModule.CloudEvents.Events.EventFeatureID.WarrantyButton, ObjectModule.CloudEvents.Events.ManagementConsoleEvent.UserVisitedSupportPage.ToString());
        }
        
        public override void PrepareToShow()
        {
            // PUR-9178 This flag is set in .exe.config file. If it is set to false, then only show the "Under construction" part. 
            // If it is set to true, only the features and buttons part should be visible.
            if (!EnablSupportPage)
            {
               // With the page disabled, only the under-construction panel shows, and earlier link
               // data is left as it was.
               pnlUnderConstruction_Visible = true;
               return;
            }
            pnlUnderConstruction_Visible = false;
            FeaturesDataAccess dataAccess = new FeaturesDataAccess();
            String packet = null;
            try
            {
                // Only the first packet for the support-page policy subtype is used.
                packet = dataAccess.GetPolicies(ExManagementConsoleServices.GetProductFeature(),
                                                                            new List<string>{ObjectModule.Protocol.ControlCenter.SubTypeSupportPagePolicy}).FirstOrDefault();
                if(packet == null)
                {
                    // A missing packet is turned into an exception so that it is logged below.
                    throw new Exception("GetPolicies returns null");
                }
            }

            catch(Exception exp)
            {
                Logger.Instance.Error("Failed to get policies", exp);
                // The error is logged and rethrown, so the caller of PrepareToShow sees the
                // failure and no fields are updated.
                throw;
            }
            
            var packetData = new SupportPageCDLPPacket(packet);

            SupportPageCDLP supportPageData = packetData.SupportPage;

            MainWindowView mainWindow = ViewNavigation.MainWindow;
            // Each feature's view comes from the main window's feature mapping, and its name and
            // URL come from the packet.
            SupportLinks = supportPageData.Features.Select(f => new SupportLink()
            {
                View = mainWindow.ViewModelFromFeature(f.FeatureType),
                Name = f.Name, 
                Url = f.URL
            }).ToList();

            ProductVersion = supportPageData.ProductVersion;
            ProductName = supportPageData.AboutProductName;

            //general help
            TermsAndConsitionsLink = new SupportLink()
            {
                Name = supportPageData.TermsAndConditions.Name,
                Url = supportPageData.TermsAndConditions.URL
            };

            PrivacyPolicyLink = new SupportLink()
            {
                Name = supportPageData.PrivatePolicy.Name,
                Url = supportPageData.PrivatePolicy.URL
            };

            Copyright = supportPageData.CopyRightText;
            GeneralHelpLink = new SupportLink()
            {
                Name = supportPageData.GeneralHelp.Name,
                Url = supportPageData.GeneralHelp.URL
            };

            // This is the value that btnCopyCode_Click places on the clipboard.
            KeyCode = supportPageData.KeyCode;
        }
    }

    /// <summary>
    /// Data for one link button, where View is set only for links built from packet features.
    /// </summary>
    public class SupportLink
    {
        public BaseView View { get; set; }
        public string Name { get; set; }
        public string Url { get; set; }
    }
}
