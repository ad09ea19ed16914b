/*
 * Backs the account screen. PrepareToShow sends a telemetry event, fills in the name, email and
 * device image, and decides which link buttons are visible from InteractivityVM's product and URL
 * state. The constructor wires the four button commands to private handlers, and each handler
 * sends a MyAccount feature event before acting. Three of the handlers open a URL through
 * InteractivityVM.PerformAction; when that URL is empty they return at once and send no event.
 * Sign-out instead calls InteractivityVM.Login with nulls and runs the main window's btnLoginClose
 * command.
 */
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ObjectModule;
using static Jalvivik.ObjectModule.CloudEvents.Events;
using Jalvivik.ObjectModule.DynamicFeatures;
using Jalvivik.ObjectModule.Net;
using System;
using System.Windows.Input;
using Jalvivik.Common;
using Jalvivik.ObjectModule.Devices;

namespace Jalvivik.ManagementConsole.VM
{
    public class MyAccountVM : BaseVM
    {
        /// <summary>
        /// Backing fields for the bound properties below. Each setter compares with != (value
        /// equality for strings), so assigning the same text or flag again raises no
        /// PropertyChanged.
        /// </summary>
        private string _imgProfileImage_Source;
        private string _lblLoggedInMessage_Text;
        private string _lblEmail_Text;
        private bool _btnBackupAccount_Visibile;
        private bool _pnlMyAccountLinks_Visibile;
        private bool _btnPasswordManager_Visibile;

        public string imgProfileImage_Source
        {
            get { return _imgProfileImage_Source; }
            set
            {
                if(value != _imgProfileImage_Source)
                {
                    _imgProfileImage_Source = value;
                    NotifyPropertyChanged("imgProfileImage_Source");
                }
            }
        }

        public string lblLoggedInMessage_Text
        {
            get { return _lblLoggedInMessage_Text; }
            set
            {
                if (value != _lblLoggedInMessage_Text)
                {
                    _lblLoggedInMessage_Text = value;
                    NotifyPropertyChanged("lblLoggedInMessage_Text");
                }
            }
        }

        public string lblEmail_Text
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

        public bool btnBackupAccount_Visibile
        {
            get { return _btnBackupAccount_Visibile; }
            set
            {
                if (value != _btnBackupAccount_Visibile)
                {
                    _btnBackupAccount_Visibile = value;
                    NotifyPropertyChanged("btnBackupAccount_Visibile");
                }
            }
        }

        public bool btnPasswordManager_Visibile
        {
            get { return _btnPasswordManager_Visibile; }
            set
            {
                if (value != _btnPasswordManager_Visibile)
                {
                    _btnPasswordManager_Visibile = value;
                    NotifyPropertyChanged("btnPasswordManager_Visibile");
                }
            }
        }

        public bool pnlMyAccountLinks_Visibile
        {
            get { return _pnlMyAccountLinks_Visibile; }
            set
            {
                if (value != _pnlMyAccountLinks_Visibile)
                {
                    _pnlMyAccountLinks_Visibile = value;
                    NotifyPropertyChanged("pnlMyAccountLinks_Visibile");
                }
            }
        }

        /// <summary>
        /// These have public setters but are assigned once in the constructor, each wrapping one of
        /// the private handlers below in a RelayCommand.
        /// </summary>
        public ICommand btnSignOut_Click { get; set; }
        public ICommand btnMyAccount_Click { get; set; }
        public ICommand btnBackupAccount_Click { get; set; }
        public ICommand btnPasswordManager_Click { get; set; }

        public MyAccountVM(BaseVM parent) : base(parent, ViewMode.View)
        {
            btnSignOut_Click = new RelayCommand(SignOutExecute);
            btnMyAccount_Click = new RelayCommand(MyAccountExecute);
            btnBackupAccount_Click = new RelayCommand(BackupAccountExecute);
            btnPasswordManager_Click = new RelayCommand(PasswordManagerExecute);
        }

        /// <summary>
        /// Sends the sign-out event first. It then calls Login with a null email and a null
        /// account, and finally executes btnLoginClose with a null parameter on the main window's
        /// NVM cast to MainWindowVM.
        /// </summary>
        private void SignOutExecute()
        {
            new FeaturesDataAccess().SendEvent(ExManagementConsoleServices.GetProductFeature(), EventFeatureID.MyAccount, MyAccountEvent.UserClickedSignOut.ToString());
            InteractivityVM.Instance.Login(null, null, false);
            ((MainWindowVM)ViewNavigation.MainWindow.NVM).btnLoginClose.Execute(null);
        }

        /// <summary>
        /// MyAccountUrl is read from the current AccountInfo. A null or empty URL returns before
        /// the event is sent, so no click is recorded.
        /// </summary>
        private void MyAccountExecute()
        {
            var accInfo = InteractivityVM.Instance.AccountInfo;
            if (string.IsNullOrEmpty(accInfo.MyAccountUrl))
            {
                return;
            }

            new FeaturesDataAccess().SendEvent(ExManagementConsoleServices.GetProductFeature(), EventFeatureID.MyAccount, MyAccountEvent.UserClickedMyAccountPortal.ToString());
            InteractivityVM.Instance.PerformAction(accInfo.MyAccountUrl);
        }

        /// <summary>
        /// Uses SOSDashboardURL, the same value PrepareToShow checks when deciding whether this
        /// button is visible at all.
        /// </summary>
        private void BackupAccountExecute()
        {
            var sosDashboardURL = InteractivityVM.Instance.SOSDashboardURL;
            if (string.IsNullOrEmpty(sosDashboardURL))
            {
                return;
            }

            new FeaturesDataAccess().SendEvent(ExManagementConsoleServices.GetProductFeature(), EventFeatureID.MyAccount, MyAccountEvent.UserClickedMyBackupPortal.ToString());
            InteractivityVM.Instance.PerformAction(sosDashboardURL);
        }

        /// <summary>
        /// The URL comes from the static URLs.PasswordManagerURL rather than from the account info;
        /// when it is empty, the click does nothing.
        /// </summary>
        private void PasswordManagerExecute()
        {
            var passwordManagerURL = URLs.PasswordManagerURL;
            if (string.IsNullOrEmpty(passwordManagerURL))
            {
                return;
            }

            new FeaturesDataAccess().SendEvent(ExManagementConsoleServices.GetProductFeature(), EventFeatureID.MyAccount, MyAccountEvent.UserClickedPasswordManager.ToString());
            InteractivityVM.Instance.PerformAction(passwordManagerURL);
        }

        /// <summary>
        /// Runs each time the view is shown, so a UserClickedMyAccount event is recorded on every
        /// display, not only on a button click here.
        /// </summary>
        public override void PrepareToShow()
        {
			new FeaturesDataAccess().SendEvent(ExManagementConsoleServices.GetProductFeature(), EventFeatureID.MyAccount, MyAccountEvent.UserClickedMyAccount.ToString());
			
			var acctInfo = InteractivityVM.Instance.AccountInfo;
			string imageURL;
            // Null name parts become empty strings. Missing first and last names therefore yield a
            // single space, and FirstName "Ann" with a null LastName yields "Ann ".
            lblLoggedInMessage_Text = (acctInfo.FirstName ?? string.Empty) + " " + (acctInfo.LastName ?? string.Empty);
            lblEmail_Text = acctInfo.EmailAddress;

            // The profile image comes from the local device record, not from the account info.
            var packet = new DevicePacket(new DevicesDataAccess().GetLocalDevice(false));
            if (packet == null)
                throw new Exception("DevicesDataAccess.GetLocalDevicePacket returned null");
            imageURL = packet.Device.ImageURL;

            imgProfileImage_Source = imageURL;
            // In SMB mode only the links panel is hidden; the two button flags keep whatever
            // values an earlier showing gave them.
            if (InteractivityVM.Instance.IsSMB)
            {
                pnlMyAccountLinks_Visibile = false;
            }
            else
            {
                pnlMyAccountLinks_Visibile = true;
                var product = InteractivityVM.Instance.Products.CurrentProduct;
                // The backup button needs both a product that includes backup (as a suite feature
                // or as a standalone backup product) and a non-empty SOS dashboard URL. For
                // example, a backup product with no URL keeps the button hidden.
                btnBackupAccount_Visibile = (FeaturesMgr.IsSuiteFeature(product, FeatureType.BackupFeature) ||
                                               FeaturesMgr.IsStandAloneBackupProduct(product)) && !string.IsNullOrEmpty(InteractivityVM.Instance.SOSDashboardURL);
                btnPasswordManager_Visibile = FeaturesMgr.IsSuiteFeature(product, FeatureType.PasswordManagerFeature);
            }
        }
    }
}
