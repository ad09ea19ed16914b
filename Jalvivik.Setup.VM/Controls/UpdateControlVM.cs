/*
 * Holds the bindable state of a setup progress control and turns each callback item into a
 * percentage, a status keyword, a progress caption, a message and a title. Each property setter
 * stores a new value and raises NotifyPropertyChanged with the property's name only when the value
 * differs, so a repeated callback with equal data causes no further UI updates. PrepareToShow
 * copies image paths from the shared InteractivityVM assets. SetupCallbackHandler asks
 * DAStatusToUIStatus for a coarse state and then picks one of four status keywords from it.
 */
using System;

using Jalvivik.ObjectModule.Setup;
using static Jalvivik.ObjectModule.Protocol;

namespace Jalvivik.Setup.VM.Controls
{
    public class UpdateControlVM : BaseVM
    {
        /// <summary>
        /// Percentage is kept as the callback's text, not as a number; it becomes "0" whenever a
        /// callback carries no progress value.
        /// </summary>
        private string _progress_percentage;
        private string _progress_text;
        private string _txtDisplayMsg_Text;
        private string _lblProgressTitle;

        private string _imgProductHeader_Source;
        private string _imgProductFooter_Source;

        private string _imgBrand_Source;

        #region Methods

        public string imgBrand_Source
        {
            get { return _imgBrand_Source; }
            set
            {
                if (value != _imgBrand_Source)
                {
                    _imgBrand_Source = value;
                    NotifyPropertyChanged("imgBrand_Source");
                }
            }
        }

        public string imgProductHeader_Source
        {
            get { return _imgProductHeader_Source; }
            set
            {
                if (value != _imgProductHeader_Source)
                {
                    _imgProductHeader_Source = value;
                    NotifyPropertyChanged("imgProductHeader_Source");
                }
            }
        }

        public string imgProductFooter_Source
        {
            get { return _imgProductFooter_Source; }
            set
            {
                if (value != _imgProductFooter_Source)
                {
                    _imgProductFooter_Source = value;
                    NotifyPropertyChanged("imgProductFooter_Source");
                }
            }
        }

        public string lblProgressTitle
        {
            get { return _lblProgressTitle; }
            set
            {
                if (value != _lblProgressTitle)
                {
                    _lblProgressTitle = value;
                    NotifyPropertyChanged("lblProgressTitle");
                }
            }
        }

        public string txtDisplayMsg_Text
        {
            get { return _txtDisplayMsg_Text; }
            set
            {
                if (value != _txtDisplayMsg_Text)
                {
                    _txtDisplayMsg_Text = value;
                    NotifyPropertyChanged("txtDisplayMsg_Text");
                }
            }
        }

        #region Progress
        /// <summary>
        /// Status keyword bound by the control; it stays "Pending" until a callback reaches one of
        /// the status branches in SetupCallbackHandler.
        /// </summary>
        private string _progress_status = "Pending";

        public string progress_status
        {
            get { return _progress_status; }
            set
            {
                if (value != _progress_status)
                {
                    _progress_status = value;
                    NotifyPropertyChanged("progress_status");
                }
            }
        }
        
        public string progress_text
        {
            get { return _progress_text; }
            set
            {
                if (value != _progress_text)
                {
                    _progress_text = value;
                    NotifyPropertyChanged("progress_text");
                }
            }
        }

        public string progress_percentage
        {
            get { return _progress_percentage; }
            set
            {
                if (value != _progress_percentage)
                {
                    _progress_percentage = value;
                    NotifyPropertyChanged("progress_percentage");
                }
            }
        }
        #endregion
        #endregion Methods

        /// <summary>
        /// Applies one callback in a fixed order: the percentage first, because the Working branch
        /// builds its caption from it, then the status and caption, then the message and title.
        /// Example: Running with Progress "45" sets the percentage to "45", the status to "Working"
        /// and the caption to "45%".
        /// </summary>
        public void SetupCallbackHandler(SetupCallBackItem callback)
        {
            if (!string.IsNullOrEmpty(callback.Progress))
            {
                progress_percentage = callback.Progress;
            }
            else
            {
                progress_percentage = "0";
            }
            
            // Only the "Failed" and "Succeeded" results are tested by name; "Working" and
            // "Waiting" both fall through to the final branch, which decides again from the raw
            // Progress value.
            string UIStatus = DAStatusToUIStatus(callback.Status, callback.Result, callback.Progress);

            if (UIStatus == "Failed")
            {
                progress_status = "Failure";
                progress_text = "";
            }
            else if (UIStatus == "Succeeded")
            {
                // A success without ExtraParam returns early and leaves the status, caption,
                // message and title as they were; only the percentage set above has already
                // changed.
                if (!string.IsNullOrEmpty(callback.ExtraParam))
                {
                    progress_status = "Success";
                    progress_text = "";
                }
                else
                {
                    return;
                }
            }
            else
            {
                // if Status == Running and Progress is valid, display the Percent%
                if (callback.Progress != "0")
                {
                    progress_status = "Working";
                    progress_text = progress_percentage + "%";
                }
                else
                {
                    // A Progress of exactly "0" shows the "SeekingSmall" status with an empty
                    // caption instead of a percentage.
                    progress_status = "SeekingSmall";
                    progress_text = "";
                }
            }
            // Message and title are applied on every path except the early return for a success
            // without ExtraParam.
            txtDisplayMsg_Text = callback.DisMsg;
            lblProgressTitle = callback.DisTitle;
        }


        /// <summary>
        /// Assigns the progress UI contents
        /// </summary>
        public override void PrepareToShow()
        {
            ApplyAssets();
        }


        private void ApplyAssets()
        {
            SetupAssests assets = InteractivityVM.Instance.SetupAssets;
            // When the shared assets are not yet set, the images keep their current sources.
            if (assets == null)
            {
                return;
            }
            imgProductHeader_Source = assets.ProductLogoHeaderPath;
            imgProductFooter_Source = assets.ProductLogoFooterPath;
            imgBrand_Source = assets.CompanyLogoPath;
        }
        
        /// <summary>
        /// Translates DA's reported status into the appropriate UI folow-up state
        /// </summary>
        private string DAStatusToUIStatus(string status, string result, string progress)
        {
            // Running maps to Working unless progress is exactly "0", in which case it maps to
            // Waiting. Completed maps to Succeeded only for the Succeeded result, and any other
            // result maps to Failed. Any other status maps to Waiting.
            if (status == Jalvivik.ObjectModule.Protocol.Status.Running)
            {
                if (progress != "0")
                    return "Working";

                return "Waiting";
            }
            else if (status == Jalvivik.ObjectModule.Protocol.Status.Completed)
            {
                if (result == Jalvivik.ObjectModule.Protocol.Result.Succeeded)
                    return "Succeeded";
                else 
                    return "Failed";
            }

            return "Waiting";
        }
    }
}
