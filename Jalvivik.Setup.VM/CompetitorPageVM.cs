/*
 * Drives the competitor-check page of setup. It has a progress panel fed by setup callbacks and
 * two other panels, one for an older version and one for detected competitors, that are filled
 * from a SetupResult. Each bindable property raises NotifyPropertyChanged only when its value
 * actually changes, so repeated callbacks with identical values cause no UI updates.
 * SetupCallbackHandler turns raw status, result and progress strings into a display state through
 * DAStatusToUIStatus. The Show methods fill text and messages first and then switch panels through
 * ResetPanels. The user's remove or keep choice travels from
 * CompetitorPageRemoveCompetitorsCommand through RemoveCompetitors to the InteractivityVM
 * singleton.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Jalvivik.ObjectModule;
using static Jalvivik.ObjectModule.Protocol;
using Jalvivik.ObjectModule.Setup;

namespace Jalvivik.Setup.VM
{
    /// <summary />
    public class CompetitorPageVM : BaseVM
    {
        #region Private Variables

        /// <summary>
        /// Created once in the constructor and exposed read-only; the command keeps a reference
        /// back to this view model.
        /// </summary>
        private readonly ICommand _btnRemoveCompetitors_Click;
        private string _progress_percentage;
        private string _progress_text;
        private string _txtDisplayMsg_Text;
        private string _lblProgressTitle;
        private string _imgProductHeader_Source;
        private string _imgProductFooter_Source;
        private string _imgBrand_Source;
        private string _btnPrimaryButton_Text;
        /// <summary>
        /// Together with the other two panel flags, this decides which section of the page is
        /// shown; PrepareToShow and ShowProgress set it true.
        /// </summary>
        private bool _pnlProgresss_Visible;
        private bool _pnlOlderVersion_Visible;
        private bool _pnlCompetitors_Visible;
        private string _txtTitle_Text;
        /// <summary>
        /// ApplyMessages replaces the whole list, and the setter compares references, so a freshly
        /// built list always raises a change notification.
        /// </summary>
        private List<FormattedMessage> _lstMessages;
        /// <summary>
        /// Holds "Pending" until the first callback; after that SetupCallbackHandler sets it only
        /// to Failure, Success, Working or Seeking.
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
        public bool pnlProgresss_Visible
        {
            get
            {
                return _pnlProgresss_Visible;
            }
            set
            {
                if (value != _pnlProgresss_Visible)
                {
                    _pnlProgresss_Visible = value;
                    NotifyPropertyChanged("pnlProgresss_Visible");
                }
            }
        }

        /// <summary />
        public bool pnlOlderVersion_Visible
        {
            get
            {
                return _pnlOlderVersion_Visible;
            }
            set
            {
                if (value != _pnlOlderVersion_Visible)
                {
                    _pnlOlderVersion_Visible = value;
                    NotifyPropertyChanged("pnlOlderVersion_Visible");
                }
            }
        }

        /// <summary />
        public bool pnlCompetitors_Visible
        {
            get
            {
                return _pnlCompetitors_Visible;
            }
            set
            {
                if (value != _pnlCompetitors_Visible)
                {
                    _pnlCompetitors_Visible = value;
                    NotifyPropertyChanged("pnlCompetitors_Visible");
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
        public List<FormattedMessage> lstMessages
        {
            get
            {
                return _lstMessages;
            }
            set
            {
                if (value != _lstMessages)
                {
                    _lstMessages = value;
                    NotifyPropertyChanged("lstMessages");
                }
            }
        }

        /// <summary />
        public string txtTitle_Text
        {
            get
            {
                return _txtTitle_Text;
            }
            set
            {
                if (value != _txtTitle_Text)
                {
                    _txtTitle_Text = value;
                    NotifyPropertyChanged("txtTitle_Text");
                }
            }
        }

        /// <summary />
        public string btnPrimaryButton_Text
        {
            get
            {
                return _btnPrimaryButton_Text;
            }
            set
            {
                if (value != _btnPrimaryButton_Text)
                {
                    _btnPrimaryButton_Text = value;
                    NotifyPropertyChanged("btnPrimaryButton_Text");
                }
            }
        }

        /// <summary />
        public ICommand btnRemoveCompetitors_Click
        {
            get
            {
                return _btnRemoveCompetitors_Click;
            }
        }

        #endregion

        /// <summary />
        public CompetitorPageVM()
        {
            // Passing this lets the command reach the internal RemoveCompetitors method when it
            // executes.
            _btnRemoveCompetitors_Click = new CompetitorPageRemoveCompetitorsCommand(this);
        }

        /// <summary />
        public override void PrepareToShow()
        {
            // Turns the progress panel on without clearing the older-version and competitors
            // flags, unlike ShowProgress.
            pnlProgresss_Visible = true;
            this.ApplyAssets();
        }

        /// <summary />
        public void SetupCallbackHandler(SetupCallBackItem callback)
        {
            // A null or empty Progress is shown as "0". The branch test below still checks the raw
            // callback.Progress, so a null Progress with a Running status reaches the Working
            // branch and displays "0%".
            progress_percentage = string.IsNullOrEmpty(callback.Progress) ? "0" : callback.Progress;
            // The result is Waiting, Working, Succeeded or Failed, and only the last two are
            // matched by name here; Waiting and Working are both settled by the Progress test.
            // Example: Running with Progress "45" gives Working and text "45%". Running with "0"
            // gives Waiting, which lands on Seeking with empty text.
            var status = this.DAStatusToUIStatus(callback.Status, callback.Result, callback.Progress);

            if (status == "Failed")
            {
                progress_status = "Failure";
                progress_text = "";
            }
            else if (status == "Succeeded")
            {
                progress_status = "Success";
                progress_text = "";
            }
            else if (callback.Progress != "0")
            {
                progress_status = "Working";
                progress_text = progress_percentage + "%";
            }
            else
            {
                progress_status = "Seeking";
                progress_text = "";
            }

            // Message and title are copied on every branch, so each callback overwrites the
            // previous text even when the status stays the same.
            txtDisplayMsg_Text = callback.DisMsg;
            lblProgressTitle = callback.DisTitle;
        }

        private void ApplyAssets()
        {
            // Assets come from the shared InteractivityVM singleton. When they are not yet
            // available the method returns and the image paths keep their earlier values.
            var assets = InteractivityVM.Instance.SetupAssets;
            if (assets == null)
            {
                return;
            }
            imgProductHeader_Source = assets.ProductLogoHeaderPath;
            imgProductFooter_Source = assets.ProductLogoFooterPath;
            imgBrand_Source = assets.CompanyLogoPath;
        }

        /// <summary>
        /// Maps the protocol's Status and Result strings to an internal label. Any status other
        /// than Running or Completed, including null, maps to Waiting. Completed with any result
        /// other than Result.Succeeded maps to Failed.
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

        #region Public Methods
        /// <summary />
        public void ShowProgress()
        {
            // Clearing first means exactly one of the three panel flags is true afterwards.
            this.ResetPanels();
            pnlProgresss_Visible = true;
        }

        /// <summary />
        public void ShowOlderVersionDetected(SetupResult messages)
        {
            // Button text and messages are filled before the panel switch, so the older-version
            // panel appears with its content already in place.
            btnPrimaryButton_Text = messages.PrimaryButtonName;
            this.ApplyMessages(messages);
            this.ResetPanels();
            pnlOlderVersion_Visible = true;
        }

        /// <summary />
        public void ShowCompetitorsDetected(SetupResult messages)
        {
            // Follows the same sequence as ShowOlderVersionDetected but ends with the competitors
            // panel visible.
            btnPrimaryButton_Text = messages.PrimaryButtonName;
            this.ApplyMessages(messages);
            this.ResetPanels();
            pnlCompetitors_Visible = true;
        }

        private void ApplyMessages(SetupResult messages)
        {
            txtTitle_Text = messages.ErrorTitle;
            // Each DisplayMessage becomes a FormattedMessage. The header/description label shows
            // when Title or Description is non-empty. The empty-line label shows only when both
            // are empty and there are no bullets. The " - " separator appears only when both are
            // non-empty. Example: Title "X" with an empty Description shows the header with no
            // separator. A null DisplayMessages makes Select throw ArgumentNullException.
            lstMessages = messages.DisplayMessages
                .Select(m => new FormattedMessage
                {
                    lblHeader_Text = m.Title,
                    lblDescription_Text = m.Description,
                    lblHeaderDescription_Visible = !string.IsNullOrEmpty(m.Title) ||
                                                   !string.IsNullOrEmpty(m.Description),
                    lblEmptyLine_Visible = string.IsNullOrEmpty(m.Title) && string.IsNullOrEmpty(m.Description) &&
                                           (m.Bullets == null || m.Bullets.Count == 0),
                    lblSeperator_Text = !string.IsNullOrEmpty(m.Title) && !string.IsNullOrEmpty(m.Description)
                        ? " - "
                        : string.Empty,
                    Messages = m.Bullets
                })
                .ToList();
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Hides all three sections; every caller sets one flag true right after this.
        /// </summary>
        private void ResetPanels()
        {
            pnlProgresss_Visible = false;

            pnlCompetitors_Visible = false;
            pnlOlderVersion_Visible = false;
        }
        #endregion

        #region Command Implementations

        /// <summary>
        /// Hands the user's decision, unchanged, to
        /// InteractivityVM.CompetitorCheck_UserPromptFinish on the shared instance.
        /// </summary>
        internal void RemoveCompetitors(bool bRemove)
        {
            InteractivityVM.Instance.CompetitorCheck_UserPromptFinish(bRemove);
        }
        #endregion
    }

    /// <summary />
    public class CompetitorPageRemoveCompetitorsCommand : ICommand
    {
        /// <summary>
        /// The view model whose RemoveCompetitors runs when the command executes.
        /// </summary>
        private readonly CompetitorPageVM vm;

        /// <summary />
        public CompetitorPageRemoveCompetitorsCommand(CompetitorPageVM _obj)
        {
            this.vm = _obj;
        }

        /// <summary />
        event System.EventHandler ICommand.CanExecuteChanged
        {
            // CanExecute always returns true, so there is never a state change to announce and
            // handlers are neither stored nor raised.
            add { }
            remove { }
        }

        /// <summary />
        bool ICommand.CanExecute(object parameter)
        {
            return true;
        }

        /// <summary />
        void ICommand.Execute(object parameter)
        {
            // The parameter's text must parse as a boolean, such as "True" or "false"; bool.Parse
            // ignores case. Any other text throws FormatException, and a null parameter throws
            // NullReferenceException before the view model is reached.
            this.vm.RemoveCompetitors(bool.Parse(parameter.ToString()));
        }
    }
}
