/*
 * Runs the backup overview page. PrepareToShow reads the account-page policy to set the My Account
 * button's parameter. It then reads the local device's backup report to pick the installed or the
 * not-installed panel, and the two flags are always set as opposites. The button command first
 * reports a click event. It then either fetches portal and account URLs behind a progress
 * indicator and opens the account URL, or passes its parameter to the shared interactivity
 * handler. InitializePage only reports a page-visit event.
 */
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ObjectModule;
using static Jalvivik.ObjectModule.CloudEvents.Events;
using Jalvivik.ObjectModule.SupportPageCDLP;
using static Jalvivik.ObjectModule.Protocol;
using System;
using System.Windows;
using System.Windows.Input;
using Jalvivik.ObjectModule.Devices;
using Jalvivik.ObjectModule.Net;

namespace Jalvivik.ManagementConsole.VM.Backup
{
    public class BackupOverviewVM : BaseVM
    {
        #region  properties

        private bool _pnlInstalled_Visible;
        public bool pnlInstalled_Visible
        {
            get { return _pnlInstalled_Visible; }
            set
            {
                if (_pnlInstalled_Visible != value)
                {
                    _pnlInstalled_Visible = value;
                    NotifyPropertyChanged("pnlInstalled_Visible");
                }
            }
        }
        private bool _pnlNotInstalled_Visible;
        public bool pnlNotInstalled_Visible
        {
            get { return _pnlNotInstalled_Visible; }
            set
            {
                if (_pnlNotInstalled_Visible != value)
                {
                    _pnlNotInstalled_Visible = value;
                    NotifyPropertyChanged("pnlNotInstalled_Visible");
                }
            }
        }
        /// <summary>
        /// Set in PrepareToShow from the policy's manage-subscription URL; the setter raises a
        /// change notification only when the text actually differs.
        /// </summary>
        private string _btnMyAccount_Param;
        public string BtnMyAccount_Param
        {
            get
            {
                return _btnMyAccount_Param;
            }
            set
            {
                if (value != _btnMyAccount_Param)
                {
                    _btnMyAccount_Param = value;
                    NotifyPropertyChanged("BtnMyAccount_Param");
                }
            }
        }
        public ICommand btnMyAccount_Click { get; set; }

        #endregion

        public BackupOverviewVM(BaseVM parent)
            : base(parent, ViewMode.View)
        {
            btnMyAccount_Click = new RelayCommand<string>(VisitMyAccountExecute);
        }

        /// <summary>
        /// The click event is sent before the branch, so it is reported on both paths. When the
        /// parameter is recognised as a get-URLs operation, the fetch runs inside ShowProgress with
        /// a loading message. The account URL is opened only when GetUrls returns true, and the
        /// return skips PerformAction. Any other parameter is handed to the interactivity handler.
        /// </summary>
        private void VisitMyAccountExecute(string param)
        {
            new FeaturesDataAccess().SendEvent(ExManagementConsoleServices.GetProductFeature(), EventFeatureID.BackupRestore, BackupRestoreEvent.UserClickedMyAccountButton.ToString());
            if (FeaturesServiceExtensions.IsGetUrlsOperation(param))
            {
                ShowProgress(() =>
                {
                    string portalUrl, accountUrl;
                    if (new FeaturesDataAccess().GetUrls(out portalUrl, out accountUrl))
                    {
                        Jalvivik.Common.CommonHelper.OpenURLAsLoggedUser(accountUrl);
                    }
                }, Resx("JID_MC_MSG_LOADING"), null);
                return;
            }
            Jalvivik.ManagementConsole.VM.InteractivityVM.Instance.PerformAction(param);   
        }

        public override void InitializePage()
        {
            // send events
            new FeaturesDataAccess().SendEvent(ExManagementConsoleServices.GetProductFeature(), EventFeatureID.BackupRestore, BackupRestoreEvent.UserVisitedOverViewPage.ToString());
        } 

        public override void PrepareToShow()
        { 
            AccountPageCDLPPacket accCDLITSPolicy = new FeaturesDataAccess().GetPolicies<AccountPageCDLPPacket>(ExManagementConsoleServices.GetProductFeature(), ControlCenter.SubTypeAccountPagePolicy);
            this.BtnMyAccount_Param = accCDLITSPolicy.AccountPage.ManageSubscriptionOnline.URL;

            DevicesDataAccess da = new DevicesDataAccess();
            DevicePacket localdevice = da.GetLocalDevicePacket(false, false);
            DeviceReport backupOverview = localdevice.GetBackupOverviewData(ExManagementConsoleServices.GetFeatureType(FeatureType.BackupFeature), false);

            // Defaults to not installed. A null AdditionalActions map, a missing or empty
            // "installed" entry, or text that Convert.ToBoolean rejects all leave false. For
            // example, "yes" throws a FormatException, and the empty catch swallows it. Only
            // "true" in any letter case gives true.
            bool installed = false;
            if (backupOverview.AdditionalActions != null)
            {
                string strInstalled;
                backupOverview.AdditionalActions.TryGetValue("installed", out strInstalled);
                try
                {
                    installed = !string.IsNullOrEmpty(strInstalled) ? Convert.ToBoolean(strInstalled) : false;
                }
                catch { }
            }
            this.pnlInstalled_Visible = installed;
            this.pnlNotInstalled_Visible = !installed;
        }
        public void LoggedIn()
        {
            
        }
    }
}
