/*
 * Backs the update page. It shows branding plus a welcome title and message from the shared
 * SetupAssets, and turns setup callbacks into a progress state, percentage text and display
 * message. Properties raise change notifications only when their value differs.
 * SetupCallbackHandler classifies each callback with DAStatusToUIStatus. Unlike the competitor
 * page, a successful completion without ExtraParam leaves everything except the percentage
 * untouched. vmUpdate holds an UpdateControlVM created in the constructor.
 */
using Jalvivik.ObjectModule;
using static Jalvivik.ObjectModule.Protocol;
using Jalvivik.ObjectModule.Setup;
using Jalvivik.Setup.VM.Controls;

namespace Jalvivik.Setup.VM
{
    /// <summary />
    public class UpdatePageVM : BaseVM
    {
        #region Private Variables

        private string _progress_percentage;
        private string _progress_text;
        private string _txtDisplayMsg_Text;
        private string _lblProgressTitle;
        private string _imgProductHeader_Source;
        private string _imgProductFooter_Source;
        private string _imgBrand_Source;
        private string _lblTitle_Text;
        private string _lblMessage_Text;
        /// <summary>
        /// Holds "Pending" until a callback moves it to Failure, Success, Working or Seeking.
        /// </summary>
        private string _progress_status = "Pending";

        #endregion

        #region Properties

        /// <summary />
        public string imgBrand_Source
        {
            get
            {
                return _imgBrand_Source;
            }
            set
            {
                if (value != _imgBrand_Source)
                {
                    _imgBrand_Source = value;
                    NotifyPropertyChanged("imgBrand_Source");
                }
            }
        }

        /// <summary />
        public string imgProductHeader_Source
        {
            get
            {
                return _imgProductHeader_Source;
            }
            set
            {
                if (value != _imgProductHeader_Source)
                {
                    _imgProductHeader_Source = value;
                    NotifyPropertyChanged("imgProductHeader_Source");
                }
            }
        }

        /// <summary />
        public string imgProductFooter_Source
        {
            get
            {
                return _imgProductFooter_Source;
            }
            set
            {
                if (value != _imgProductFooter_Source)
                {
                    _imgProductFooter_Source = value;
                    NotifyPropertyChanged("imgProductFooter_Source");
                }
            }
        }

        /// <summary />
        public string lblTitle_Text
        {
            get
            {
                return _lblTitle_Text;
            }
            set
            {
                if (value != _lblTitle_Text)
                {
                    _lblTitle_Text = value;
                    NotifyPropertyChanged("lblTitle_Text");
                }
            }
        }

        /// <summary />
        public string lblMessage_Text
        {
            get
            {
                return _lblMessage_Text;
            }
            set
            {
                if (value != _lblMessage_Text)
                {
                    _lblMessage_Text = value;
                    NotifyPropertyChanged("lblMessage_Text");
                }
            }
        }

        /// <summary />
        public string lblProgressTitle
        {
            get
            {
                return _lblProgressTitle;
            }
            set
            {
                if (value != _lblProgressTitle)
                {
                    _lblProgressTitle = value;
                    NotifyPropertyChanged("lblProgressTitle");
                }
            }
        }

        /// <summary />
        public string txtDisplayMsg_Text
        {
            get
            {
                return _txtDisplayMsg_Text;
            }
            set
            {
                if (value != _txtDisplayMsg_Text)
                {
                    _txtDisplayMsg_Text = value;
                    NotifyPropertyChanged("txtDisplayMsg_Text");
                }
            }
        }

        /// <summary />
        public string progress_status
        {
            get
            {
                return _progress_status;
            }
            set
            {
                if (value != _progress_status)
                {
                    _progress_status = value;
                    NotifyPropertyChanged("progress_status");
                }
            }
        }

        /// <summary />
        public string progress_text
        {
            get
            {
                return _progress_text;
            }
            set
            {
                if (value != _progress_text)
                {
                    _progress_text = value;
                    NotifyPropertyChanged("progress_text");
                }
            }
        }

        /// <summary />
        public string progress_percentage
        {
            get
            {
                return _progress_percentage;
            }
            set
            {
                if (value != _progress_percentage)
                {
                    _progress_percentage = value;
                    NotifyPropertyChanged("progress_percentage");
                }
            }
        }

        /// <summary />
        public UpdateControlVM vmUpdate { get; set; }

        #endregion

        /// <summary />
        public UpdatePageVM()
        {
            // Each UpdatePageVM gets its own new instance, separate from the one UpdateWindowVM
            // creates.
            vmUpdate = new UpdateControlVM();
        }

        /// <summary />
        public override void PrepareToShow()
        {
            // Only the assets are refreshed; the progress fields keep whatever the last callback
            // set.
            this.ApplyAssets();
        }

        /// <summary />
        public void SetupCallbackHandler(SetupCallBackItem callback)
        {
            // Assigned before any early return, so even an ignored success callback updates the
            // percentage. A null or empty Progress becomes "0".
            progress_percentage = string.IsNullOrEmpty(callback.Progress) ? "0" : callback.Progress;
            var status = this.DAStatusToUIStatus(callback.Status, callback.Result, callback.Progress);

            if (status == "Failed")
            {
                progress_status = "Failure";
                progress_text = "";
            }
            else if (status == "Succeeded")
            {
                // Success is shown only when ExtraParam carries text. When it is empty the method
                // returns here, so status, progress text, message and title keep their previous
                // values. Example: Completed with Result.Succeeded and an empty ExtraParam changes
                // only progress_percentage.
                if (string.IsNullOrEmpty(callback.ExtraParam))
                {
                    return;
                }
                progress_status = "Success";
                progress_text = "";
            }
            else if (callback.Progress != "0")
            {
                // Waiting results with Progress other than "0" also land here. For example, an
                // unknown status with Progress "60" gives Working and "60%".
                progress_status = "Working";
                progress_text = progress_percentage + "%";
            }
            else
            {
                // Reached only when Progress is exactly "0"; a null Progress does not equal "0"
                // and goes to the Working branch instead.
                progress_status = "Seeking";
                progress_text = "";
            }

            // Runs on every path except the early return for a success without ExtraParam.
            txtDisplayMsg_Text = callback.DisMsg;
            lblProgressTitle = callback.DisTitle;
        }

        private void ApplyAssets()
        {
            var assets = InteractivityVM.Instance.SetupAssets;
            if (assets == null)
            {
                return;
            }
            imgProductHeader_Source = assets.ProductLogoHeaderPath;
            imgProductFooter_Source = assets.ProductLogoFooterPath;
            imgBrand_Source = assets.CompanyLogoPath;
            // The welcome key and value fill the page's title and message labels.
            lblTitle_Text = assets.WelcomeMsgKey;
            lblMessage_Text = assets.WelcomeMsgValue;
        }
        /// <summary>
        /// Uses the same mapping as the competitor page. Running gives Waiting at progress "0" and
        /// Working otherwise. Completed gives Succeeded only for Result.Succeeded and Failed for
        /// any other result. Any other status gives Waiting.
        /// </summary>
        private string DAStatusToUIStatus(string status, string result, string progress)
        {
            if (status == Status.Running)
            {
                return progress == "0" ? "Waiting" : "Working";
            }

            if (status == Status.Completed)
            {
                return result == Result.Succeeded ? "Succeeded" : "Failed";
            }

            return "Waiting";
        }
    }
}
