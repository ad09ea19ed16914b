/*
 * Backs the setup error page. It reads branding and support assets and one or more localized error
 * results from the shared InteractivityVM, then turns the chosen result into bindable titles,
 * message entries, icon and button visibility, and primary button text. PrepareToShow has to run
 * first: it fills _errorsMultiLang, which the SelectedLanguage setter reads when the user picks
 * another language, and that setter then rebuilds the page through the same ShowErrors path.
 * Property setters raise NotifyPropertyChanged only on a real change. Finish and TryAgain report
 * the page outcome to InteractivityVM, and SupportSite and FeatureSupport open links.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;

using Jalvivik.Common;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Setup;

namespace Jalvivik.Setup.VM
{
    public class ErrorPageVM : BaseVM
    {
        private bool _btnFeatureSupport_Visible;
        private string _btnFeatureSupport_Text;
        private string _btnFeatureSupport_URL;

        private readonly ICommand _btnFinish_Click;
        private readonly ICommand _btnTryAgain_Click;
        private readonly ICommand _btnSupportEmail_Click;
        private readonly ICommand _btnSupportSite_Click;
        private readonly ICommand _btnFeatureSupport_Click;

        private string _txtTitle_Text;
        private ObservableCollection<FormattedMessage> _lstErrors;

        private string _imgProductHeader_Source;
        private string _imgProductFooter_Source;

        private bool _chkShouldReboot_Checked;
        private bool _chkShouldReboot_Visible;

        private string _imgBrand_Source;

        private bool _btnTryAgain_Visible;

        private bool _imgError_Visible;
        private bool _imgWarning_Visible;

        private bool _btnAddRemovePrograms_Visible;

        private string _btnPrimaryButton_Text;
        /// <summary>
        /// Primary button captions for the checked and unchecked reboot box. ShowErrors fills both
        /// from the current result before it touches the checkbox, so the chkShouldReboot_Checked
        /// setter never picks a caption from an earlier result.
        /// </summary>
        private string _btnPrimaryButton_RebootChecked;
        private string _btnPrimaryButton_RebootUnchecked;

        private string _lblSupportPhone_Text;
        private string _lblSupportHours_Text;

        /// <summary>
        /// Link opened by SupportSite. PrepareToShow sets it from the general help entry of the
        /// assets; without assets it stays unset and SupportSite does nothing.
        /// </summary>
        private string _supportSite;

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

        public ObservableCollection<FormattedMessage> lstErrors
        {
            get { return _lstErrors; }
            set
            {
                if (value != _lstErrors)
                {
                    _lstErrors = value;
                    NotifyPropertyChanged("lstErrors");
                }
            }
        }

        public string txtTitle_Text
        {
            get { return _txtTitle_Text; }
            set
            {
                if (value != _txtTitle_Text)
                {
                    _txtTitle_Text = value;
                    NotifyPropertyChanged("txtTitle_Text");
                }
            }
        }

        /// <summary>
        /// Besides storing the flag, this setter swaps btnPrimaryButton_Text between the two stored
        /// captions, but only while the checkbox is visible. The caption's change notification is
        /// raised before the checkbox's own notification.
        /// </summary>
        public bool chkShouldReboot_Checked
        {
            get { return _chkShouldReboot_Checked; }
            set
            {
                if (value != _chkShouldReboot_Checked)
                {
                    _chkShouldReboot_Checked = value;

                    if (chkShouldReboot_Visible)
                    {
                        // Apply change to dependent field
                        btnPrimaryButton_Text = value ?
                            _btnPrimaryButton_RebootChecked : _btnPrimaryButton_RebootUnchecked;
                    }

                    NotifyPropertyChanged("chkShouldReboot_Checked");
                }
            }
        }

        public bool chkShouldReboot_Visible
        {
            get { return _chkShouldReboot_Visible; }
            set
            {
                if (value != _chkShouldReboot_Visible)
                {
                    _chkShouldReboot_Visible = value;
                    NotifyPropertyChanged("chkShouldReboot_Visible");
                }
            }
        }

        public bool btnTryAgain_Visible
        {
            get { return _btnTryAgain_Visible; }
            set
            {
                if (value != _btnTryAgain_Visible)
                {
                    _btnTryAgain_Visible = value;
                    NotifyPropertyChanged("btnTryAgain_Visible");
                }
            }
        }

        public bool imgError_Visible
        {
            get { return _imgError_Visible; }
            set
            {
                if (value != _imgError_Visible)
                {
                    _imgError_Visible = value;
                    NotifyPropertyChanged("imgError_Visible");
                }
            }
        }

        public bool imgWarning_Visible
        {
            get { return _imgWarning_Visible; }
            set
            {
                if (value != _imgWarning_Visible)
                {
                    _imgWarning_Visible = value;
                    NotifyPropertyChanged("imgWarning_Visible");
                }
            }
        }

        public bool btnAddRemovePrograms_Visible
        {
            get { return _btnAddRemovePrograms_Visible; }
            set
            {
                if (value != _btnAddRemovePrograms_Visible)
                {
                    _btnAddRemovePrograms_Visible = value;
                    NotifyPropertyChanged("btnAddRemovePrograms_Visible");
                }
            }
        }

        public bool btnFeatureSupport_Visible
        {
            get { return _btnFeatureSupport_Visible; }
            set
            {
                if (value != _btnFeatureSupport_Visible)
                {
                    _btnFeatureSupport_Visible = value;
                    NotifyPropertyChanged("btnFeatureSupport_Visible");
                }
            }
        }

        public string btnFeatureSupport_Text
        {
            get { return _btnFeatureSupport_Text; }
            set
            {
                if (value != _btnFeatureSupport_Text)
                {
                    _btnFeatureSupport_Text = value;
                    NotifyPropertyChanged("btnFeatureSupport_Text");
                }
            }
        }

        public string btnFeatureSupport_URL
        {
            get { return _btnFeatureSupport_URL; }
            set
            {
                if (value != _btnFeatureSupport_URL)
                {
                    _btnFeatureSupport_URL = value;
                    NotifyPropertyChanged("btnFeatureSupport_URL");
                }
            }
        }

        public string btnPrimaryButton_Text
        {
            get { return _btnPrimaryButton_Text; }
            set
            {
                if (value != _btnPrimaryButton_Text)
                {
                    _btnPrimaryButton_Text = value;
                    NotifyPropertyChanged("btnPrimaryButton_Text");
                }
            }
        }

        public string lblSupportPhone_Text
        {
            get { return _lblSupportPhone_Text; }
            set
            {
                if (value != _lblSupportPhone_Text)
                {
                    _lblSupportPhone_Text = value;
                    NotifyPropertyChanged("lblSupportPhone_Text");
                }
            }
        }

        public string lblSupportHours_Text
        {
            get { return _lblSupportHours_Text; }
            set
            {
                if (value != _lblSupportHours_Text)
                {
                    _lblSupportHours_Text = value;
                    NotifyPropertyChanged("lblSupportHours_Text");
                }
            }
        }

        // Language section
        private bool _pnlChangeLanguage_Visible;
        private IEnumerable<SupportedLanguage> _lstSupportedLanguages;
        /// <summary>
        /// Backing field for SelectedLanguage. PrepareToShow writes it directly so that the
        /// setter's side effects do not run on first show.
        /// </summary>
        private SupportedLanguage _selectedLanguage;

        public bool pnlChangeLanguage_Visible
        {
            get { return _pnlChangeLanguage_Visible; }
            set
            {
                if (value != _pnlChangeLanguage_Visible)
                {
                    _pnlChangeLanguage_Visible = value;
                    NotifyPropertyChanged("pnlChangeLanguage_Visible");
                }
            }
        }

        public IEnumerable<SupportedLanguage> lstSupportedLanguages
        {
            get { return _lstSupportedLanguages; }
            set
            {
                if (value != _lstSupportedLanguages)
                {
                    _lstSupportedLanguages = value;
                    NotifyPropertyChanged("lstSupportedLanguages");
                }
            }
        }

        public SupportedLanguage SelectedLanguage
        {
            get { return _selectedLanguage; }
            set
            {
                // A null selection is ignored, so clearing the drop list never reloads resources
                // or rebuilds the page.
                if (value != _selectedLanguage && value != null)
                {
                    _selectedLanguage = value;
                    NotifyPropertyChanged("SelectedLanguage");

                    // This setter relies on _errorsMultiLang having been filled by PrepareToShow.
                    // The language drop list is made visible only on the path where that set is
                    // non-null.
                    ResourceMgr.Instance.AddSetupUIResource(value.LanguageCode);
                    InteractivityVM.Instance.ShowErrorPage(false);
                    // If the chosen code has no entry in the multi-language error set, the first
                    // entry is shown, as in PrepareToShow.
                    SetupResult selectedErrors;
                    if (!_errorsMultiLang.TryGetValue(value.LanguageCode, out selectedErrors))
                        selectedErrors = _errorsMultiLang.First().Value;
                    ShowErrors(InteractivityVM.Instance.SetupAssets, selectedErrors, value.LanguageCode);
                }
            }
        }
        // \\ Language section

        #region Methods
        public ICommand btnFinish_Click
        {
            get { return _btnFinish_Click; }
        }

        public ICommand btnTryAgain_Click
        {
            get { return _btnTryAgain_Click; }
        }

        public ICommand btnSupportEmail_Click
        {
            get { return _btnSupportEmail_Click;}
        }

        public ICommand btnSupportSite_Click
        {
            get { return _btnSupportSite_Click; }
        }

        public ICommand btnFeatureSupport_Click
        {
            get { return _btnFeatureSupport_Click; }
        }
        #endregion

        /// <summary>
        /// Each command is created once with a reference to this page model and is exposed through
        /// a getter-only property, so bindings always see the same instances.
        /// </summary>
        public ErrorPageVM()
        {
            _btnFinish_Click = new ErrorPageFinishCommand(this);
            _btnTryAgain_Click = new ErrorPageTryAgainCommand(this);
            _btnSupportSite_Click = new ErrorPageSupportSiteCommand(this);
            _btnSupportEmail_Click = new ErrorPageSupportEmailCommand(this);
            _btnFeatureSupport_Click = new ErrorPageFeatureSupportCommand(this);
        }


        /// <summary>
        /// Assigns the error page content
        /// </summary>
        public override void PrepareToShow()
        {
            Logger.Instance.Trace("Showing error page - START");
            SetupAssests assets = InteractivityVM.Instance.SetupAssets;

            // Without assets, the images, the support link and the phone label keep whatever
            // values they already had.
            if (assets != null)
            {
                imgBrand_Source = assets.CompanyLogoPath;
                imgProductHeader_Source = assets.ProductLogoHeaderPath;
                imgProductFooter_Source = assets.ProductLogoFooterPath;

                // The general help entry supplies both the link that SupportSite opens and the
                // text shown in the phone label.
                _supportSite = assets.SupportPageCDLP.GeneralHelp.URL;
                lblSupportPhone_Text = assets.SupportPageCDLP.GeneralHelp.Name;
            }

            SetupResult currentError = null;
            // This is null when only a single-language result exists. That path uses SetupErrors
            // and passes an empty language code on to ShowErrors.
            _errorsMultiLang = InteractivityVM.Instance.SetupErrorsMultiLang;

            string lang = string.Empty;
            if (_errorsMultiLang != null)
            {
                // Setup language drop list
                if (assets == null || !assets.ShowLangSelectionDropDown || assets.SupportedLanguges == null || assets.SupportedLanguges.Count == 0)
                    pnlChangeLanguage_Visible = false;
                else
                {
                    pnlChangeLanguage_Visible = true;
                    lstSupportedLanguages = assets.SupportedLanguges.Select(kv =>
                        new SupportedLanguage() { LanguageCode = kv.Key, LanguageDesc = kv.Value }).ToList();

                    // The field is set directly rather than through SelectedLanguage, so the
                    // setter's resource load and page rebuild do not run here. The manual
                    // notification still lets the drop list show the first language as selected.
                    _selectedLanguage = lstSupportedLanguages.FirstOrDefault();
                    NotifyPropertyChanged("SelectedLanguage");
                }

                // Picks the error set for the first supported language, which is the same first
                // key the drop list selected above. The lookup throws if the assets or the
                // language table are missing, if the table is empty, or if the code is absent from
                // _errorsMultiLang. In each of those cases the catch shows the first entry of
                // _errorsMultiLang and uses its key.
                try
                {
                    lang = assets.SupportedLanguges.ElementAt(0).Key;
                    currentError = _errorsMultiLang[lang];
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("PrepareToShow - Lang selection exception: " + ex.Message + ", falling back to first lang element.", true);

                    lang = _errorsMultiLang.First().Key;
                    currentError = _errorsMultiLang.First().Value;
                }
            }
            else
                currentError = InteractivityVM.Instance.SetupErrors;

            ShowErrors(assets, currentError, lang);
            Logger.Instance.Trace("Showing error page - END");
        }

        /// <summary>
        /// Rebuilds every result-dependent element of the page from one SetupResult. It runs on
        /// first show and again on each language change, so it must set every field that comes from
        /// the result. A null result, or one with no display messages, is replaced by the generic
        /// unknown error for the assets' setup type and the given language.
        /// </summary>
        private void ShowErrors(SetupAssests assets, SetupResult errors, string lang)
        {
            if (errors == null || errors.DisplayMessages.Count == 0)
                errors = SetupResult.GetUnknownError(assets.SetupType, false, null, lang);

            // For each message, the header/description row shows when either text is present, the
            // " - " separator shows only when both are present, and the empty-line spacer shows
            // only when the title, description and bullets are all empty. Example: Title "Disk
            // full" with an empty Description and two bullets gives a visible row, no separator
            // and no spacer.
            lstErrors = new ObservableCollection<FormattedMessage>
                (errors.DisplayMessages?.Select(
                (SetupDisplayMessage m) => new FormattedMessage
                {
                    lblHeader_Text = m.Title,
                    lblDescription_Text = m.Description,

                    lblHeaderDescription_Visible = !string.IsNullOrEmpty(m.Title) || !string.IsNullOrEmpty(m.Description),
                    lblEmptyLine_Visible = string.IsNullOrEmpty(m.Title) &&
                        string.IsNullOrEmpty(m.Description) && (m.Bullets == null || m.Bullets.Count == 0),
                    lblSeperator_Text = !(string.IsNullOrEmpty(m.Title) || string.IsNullOrEmpty(m.Description))
                        ? " - " : string.Empty,

                    Messages = m.Bullets
                }).ToList());

            txtTitle_Text = errors.ErrorTitle;

            // Soft failures show the warning icon and all others show the error icon, so exactly
            // one of the two is visible.
            imgWarning_Visible = errors.SoftFail;
            imgError_Visible = !errors.SoftFail;

            btnTryAgain_Visible = errors.ShowRetryButton;
            btnAddRemovePrograms_Visible = errors.AppendAddRemoveLink;

            // These are stored before the checkbox is set, so the checkbox setter uses this
            // result's captions.
            _btnPrimaryButton_RebootChecked = errors.PrimaryButtonName;
            _btnPrimaryButton_RebootUnchecked = errors.RebootIgnoredPrimaryButtonName;

            // Visibility is set before the checked state because the chkShouldReboot_Checked
            // setter updates the caption only while the checkbox is visible.
            chkShouldReboot_Visible = errors.ShowRebootButton;

            // MI20: The attribute to display reboot controls is a single-flag
            chkShouldReboot_Checked = errors.ShowRebootButton;

            // The caption choice is repeated here because the setter skips all work when the
            // checked value is unchanged, for example on a language change where ShowRebootButton
            // stays true.
            if (chkShouldReboot_Visible)
            {
                // Apply change to dependent field
                btnPrimaryButton_Text = chkShouldReboot_Checked ?
                    _btnPrimaryButton_RebootChecked : _btnPrimaryButton_RebootUnchecked;
            }

            // Without reboot controls, the plain primary name is used. With them, the branch above
            // has already chosen RebootChecked, which is also PrimaryButtonName because the box
            // starts out checked.
            if (!errors.ShowRebootButton)
                btnPrimaryButton_Text = errors.PrimaryButtonName;


            // Kept only for Finish, which hands it to InteractivityVM.
            _ignoreError = errors.IgnoreError;

            // The feature support button appears only when the result carries a non-empty URL.
            // When it is hidden, its earlier text and URL stay stored but are not shown.
            if (errors.FeatureSupportProperties != null && !string.IsNullOrEmpty(errors.FeatureSupportProperties.URL))
            {
                btnFeatureSupport_Visible = true;
                btnFeatureSupport_Text = errors.FeatureSupportProperties.Name;
                btnFeatureSupport_URL = errors.FeatureSupportProperties.URL;
            }
            else
                btnFeatureSupport_Visible = false;
        }

        /// <summary>
        /// Reports completion without a retry, passing the user's current reboot choice and the
        /// ignore flag from the most recent ShowErrors call.
        /// </summary>
        internal void Finish()
        {
            InteractivityVM.Instance.ErrorPage_Complete(false, chkShouldReboot_Checked, _ignoreError);
        }

        /// <summary>
        /// Requests a retry. The reboot and ignore flags passed here are always false, whatever the
        /// checkbox shows.
        /// </summary>
        internal void TryAgain()
        {
            InteractivityVM.Instance.ErrorPage_Complete(true, false, false);
        }

        internal void SupportEmail() { }
        /// <summary>
        /// Does nothing when PrepareToShow found no assets or the help link is empty.
        /// </summary>
        internal void SupportSite()
        {
            if (!string.IsNullOrEmpty(_supportSite))
                CommonHelper.OpenURLAsLoggedUser(_supportSite);
        }
        
        /// <summary>
        /// Unlike SupportSite, this opens the string it is given rather than a stored field, and it
        /// does no empty check of its own.
        /// </summary>
        internal void FeatureSupport(string parameter)
        {
            CommonHelper.OpenURLAsLoggedUser(parameter);
        }

        #region member fields
        private bool _ignoreError;
        /// <summary>
        /// Error results keyed by language code. PrepareToShow fills this and the SelectedLanguage
        /// setter reads it; it is null when the setup has only a single result.
        /// </summary>
        private Dictionary<string, SetupResult> _errorsMultiLang;
        #endregion
    }
}
