/*
 * Backs a page that offers mobile-app download links for two app stores. PrepareToShow asks the
 * product feature for its hard-coded URL table and copies the two store entries into bindable link
 * properties. When a store command runs, it reads its link property, reports a click event for
 * that store to the feature, and opens the link for the logged-on user. InitializePage only
 * reports that the page was visited.
 */
using Jalvivik.Common;
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ObjectModule;
using static Jalvivik.ObjectModule.CloudEvents.Events;
using Jalvivik.ObjectModule.Packets.Common;
using System.Linq;

namespace Jalvivik.ManagementConsole.VM.ScamProtection
{
    public class ScamProtectionMobileVM : BaseVM
    {
        /// <summary>
        /// Tags passed to ExecuteBtnLinkClick to choose which click event is sent; its switch
        /// compares them by value, so the two must stay distinct.
        /// </summary>
        private const string LinkType_AppStore = "AppStore";
        private const string LinkType_GooglePlay = "GooglePlay";

        private string _btn_LinkAppStore_Link;

        /// <summary>
        /// The setter raises a change notification only when the value differs, so repeated
        /// PrepareToShow calls that return the same URL cause no UI refresh.
        /// </summary>
        public string btn_LinkAppStore_Link 
        { 
            get => _btn_LinkAppStore_Link; 
            set
            {
                if(_btn_LinkAppStore_Link != value)
                {
                    _btn_LinkAppStore_Link = value;
                    NotifyPropertyChanged(nameof(btn_LinkAppStore_Link));
                }
            }
        }

        private string _btn_LinkGooglePlay_Link;

        public string btn_LinkGooglePlay_Link
        {
            get => _btn_LinkGooglePlay_Link;
            set
            {
                if (_btn_LinkGooglePlay_Link != value)
                {
                    _btn_LinkGooglePlay_Link = value;
                    NotifyPropertyChanged(nameof(btn_LinkGooglePlay_Link));
                }
            }
        }

        private RelayCommand<string> _btnAppStoreLink_Click;
        /// <summary>
        /// Created on first read and reused afterwards. The command parameter is ignored: the URL
        /// is read from btn_LinkAppStore_Link when the command runs, so an empty link makes the
        /// click do nothing.
        /// </summary>
        public RelayCommand<string> btnAppStoreLink_Click 
        {
            get
            {
                if(_btnAppStoreLink_Click == null)
                {
                    _btnAppStoreLink_Click = new RelayCommand<string>(url => ExecuteBtnLinkClick(btn_LinkAppStore_Link, LinkType_AppStore));
                }

                return _btnAppStoreLink_Click;
            }
        }

        private RelayCommand<string> _btnGooglePlayLink_Click;
        public RelayCommand<string> btnGooglePlayLink_Click
        {
            get
            {
                if (_btnGooglePlayLink_Click == null)
                {
                    // Same pattern as the App Store command, using the Google Play link property
                    // and tag.
                    _btnGooglePlayLink_Click = new RelayCommand<string>(url => ExecuteBtnLinkClick(btn_LinkGooglePlay_Link, LinkType_GooglePlay));
                }

                return _btnGooglePlayLink_Click;
            }
        }

        // ------------ base methods --------------- 

        public ScamProtectionMobileVM(BaseVM parent) : base(parent, ViewMode.View)
        {

        }

        public override void InitializePage()
        {
            new FeaturesDataAccess().SendEvent(ExManagementConsoleServices.GetProductFeature(), EventFeatureID.Scam, ScamEvent.ScamProtectionMobileApp.ToString());
        }

        public override void PrepareToShow()
        {
            var data = new FeaturesDataAccess();

            var reqPakcet = new OperationPacket();
            reqPakcet.operarionID = OperationPacket.OperationID.HardCodedURLs;

            // The reply is a sequence of strings whose first element holds the serialized
            // OperationPacket with the URL table.
            var strList = data.ExecuteOperation(ExManagementConsoleServices.GetProductFeature(), reqPakcet.ToJson());
            // An empty reply, or a failure parsing it or reading a key, is logged here. A link
            // assigned before the failure keeps its new value, and the other keeps its previous
            // one.
            try
            {
                var packet = new OperationPacket(strList.ElementAt(0));
                btn_LinkAppStore_Link = packet.HardCodedURLs[Common.URLs.AppleAppStoreMobileAppDownloadKey];
                btn_LinkGooglePlay_Link = packet.HardCodedURLs[Common.URLs.GooglePlayStoreMobileAppDownloadKey];
            }
            catch
            {
                Logger.Instance.Error("ScamProtectionMobileVM: PrepareToShow: Failed to get hard coded urls for mobile app download links.");
            }
        }

        public override void PrepareToHide()
        {

        }


        /// <summary>
        /// Maps the link type to its event name, and an unknown type returns before anything is
        /// sent or opened. An empty URL also skips both steps. A failed event send is only logged,
        /// so the link still opens after it.
        /// </summary>
        private void ExecuteBtnLinkClick(string url, string linkType)
        {
            string eventType = null;
            switch (linkType)
            {
                case LinkType_GooglePlay:
                    eventType = ScamEvent.ScamProtectionMobileAppGooglePlayNowClicked.ToString();
                    break;
                case LinkType_AppStore:
                    eventType = ScamEvent.ScamProtectionMobileAppAppStoreNowClicked.ToString();
                    break;
            }

            if (eventType is null)
            {
                return;
            }

            if (!string.IsNullOrEmpty(url))
            {
                try
                {
                    new FeaturesDataAccess().SendEvent(ExManagementConsoleServices.GetProductFeature(), EventFeatureID.Scam, eventType);
                }
                catch
                {
                    Logger.Instance.Error("Failed to send event for " + eventType + " button click");
                }
                CommonHelper.OpenURLAsLoggedUser(url);
            }
        }
    }
}
