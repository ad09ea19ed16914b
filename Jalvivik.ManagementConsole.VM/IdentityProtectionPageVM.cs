/*
 * A page view model that reports usage events and opens the user's online account page.
 * InitializePage sends a "visited overview page" event. PrepareToShow reads the account page
 * policy and stores its subscription URL in BtnMyAccount_Param. The button command always sends a
 * "clicked My Account" event first. Its string parameter then selects the branch: a get-URLs
 * operation fetches a target URL and opens it behind a loading indicator, while any other value
 * goes to InteractivityVM.
 */
using Jalvivik.Common;
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ObjectModule;
using static Jalvivik.ObjectModule.CloudEvents.Events;
using static Jalvivik.ObjectModule.Protocol;
using Jalvivik.ObjectModule.SupportPageCDLP;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM
{
    public class IdentityProtectionPageVM : BaseVM
    {
        #region Variables

        #region Properties
        private string _btnMyAccount_Param;
		/// <summary>
		/// Holds the manage-subscription URL copied from the account page policy in PrepareToShow.
		/// </summary>
		public string BtnMyAccount_Param
		{
			get { return _btnMyAccount_Param; }
			// Notifies only on a real change, so setting the same URL again on each PrepareToShow
			// raises no PropertyChanged.
			set { if (value != _btnMyAccount_Param) { 
					_btnMyAccount_Param = value; 
					NotifyPropertyChanged("BtnMyAccount_Param"); 
				} }
		}
        #endregion

        #region Commands
        public ICommand btnMyAccount_Click { get; set; }
        #endregion

        #endregion

        #region Constructors

        /// <summary>
        /// The page is created in View mode, and the button command is wired once here for the
        /// object's lifetime.
        /// </summary>
        public IdentityProtectionPageVM(BaseVM parent) : base(parent, ViewMode.View)
        {
            // Wire buttons commands
            btnMyAccount_Click = new RelayCommand<string>(VisitMyAccountExecute);
        }
        #endregion

        #region Event Handlers
        private void VisitMyAccountExecute(string param)
        {
            // Send event for sub page visited event
            var featureDataAccess = new FeaturesDataAccess();
            // The click is reported before the parameter is examined, so every press is counted,
            // whichever branch runs.
            featureDataAccess.SendEvent(ExManagementConsoleServices.GetProductFeature(), EventFeatureID.IdentityProtection, IdentityProtectionEvent.UserClickedMyAccountButton.ToString());

            // If this is an operation to get urls, perform it and navigate to target URL
            if (FeaturesServiceExtensions.IsGetUrlsOperation(param))
            {

                // The URL lookup runs inside ShowProgress with the localized loading text as its
                // message.
                ShowProgress(() =>
                {
                    // Get the page target URL
                    string urlServerCode, targetURL;
                    // urlServerCode is received but not used here; only targetURL matters.
                    bool urlsObtained = new FeaturesDataAccess().GetUrls(out urlServerCode, out targetURL);

                    // Try to open the obtained URL
                    if (urlsObtained)
                    {
                        // Runs only when GetUrls returns true; on false nothing opens and no
                        // message is shown.
                        CommonHelper.OpenURLAsLoggedUser(targetURL);
                    }
                }, Resx("JID_MC_MSG_LOADING"));
            }
            else
            {
                // Other Command
                InteractivityVM.Instance.PerformAction(param);
            }
        }
        #endregion

        #region Base Event Handlers
        /// <summary>
        /// Called when main page is initialized.
        /// </summary>
        public override void InitializePage()
        {
            // Send event for main page visited event
            var featureDataAccess = new FeaturesDataAccess();
            featureDataAccess.SendEvent(ExManagementConsoleServices.GetProductFeature(), EventFeatureID.IdentityProtection, IdentityProtectionEvent.UserVisitedOverViewPage.ToString());
        }

        public override void PrepareToShow()
        {
            // Get support page policy.
            var featureDataAccess = new FeaturesDataAccess();
            // The policy and its AccountPage.ManageSubscriptionOnline path are dereferenced
            // without checks, so all of them must be present.
            var policy = featureDataAccess.GetPolicies<AccountPageCDLPPacket>(ExManagementConsoleServices.GetProductFeature(), ControlCenter.SubTypeAccountPagePolicy);
            // Set the information accordingly
            BtnMyAccount_Param = policy.AccountPage.ManageSubscriptionOnline.URL;
        }
        #endregion
    }
}
