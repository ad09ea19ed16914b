/*
 * Drives the performance settings page: it loads one tune-up style policy, lets the user choose
 * between recommended and custom mode, validates the custom category selection and writes the
 * policy back. PrepareToShow resets the view state and loads the policy through
 * FeaturesDataAccess, splitting its categories into an editable visible list and a hidden list
 * kept aside. PrepareToSave re-reads the stored policy, merges both lists into it with the chosen
 * mode and stores it as JSON, so PrepareToShow must run before it. The two radio properties open
 * or close the custom panel through commands and rerun SaveCanExecute, which sets the validation
 * label as it checks.
 */
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ManagementConsole.VM.Home;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Common;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.Packets.Tuneup;
using static Jalvivik.ObjectModule.Protocol;
using Jalvivik.ObjectModule.Tuneup;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM.Performance
{
    public class PerformanceSettingsVM : BaseVM
    {
        public ICommand BtnCustomSettings_Click { get; set; }
        public ICommand BtnCancel_Click { get; set; }
        public ICommand BtnSave_Click { get; set; }
        public ICommand BtnBackFromCustomSettings_Click { get; set; }
        public ICommand ChkCategory_Checked { get; set; }

        private bool _radSettingsCustom_Checked = false;
        private bool _radSettingsRecommended_Checked = false;
        private int _sliderPerformanceLevel_Value = 0;
        private bool _btnCustomSettings_Visible = false;
        private bool _lblChangesSaved_Show = false;
        private bool _lblNoSelectedCategories_Visible = false;
        private string _noCategorySelectedCaption;
        private bool _pnlCustomSettings_Visible = false;

        /// <summary>
        /// Visible categories are shown and edited. The hidden ones are held here so that
        /// PrepareToSave can write them back unchanged.
        /// </summary>
        private ObservableCollection<TuneupCategoryObject> _lstPerformanceSettings;
        private ObservableCollection<TuneupCategoryObject> _invisibleCategoryList;

        /// <summary>
        /// One data-access instance, created in the constructor, serves both loading and saving.
        /// </summary>
        private readonly FeaturesDataAccess _da;
        private SettingsSliderMode _sliderMode;
        private readonly FeatureType _featureType;
        private readonly string _policySubType;

        /// <summary>
        /// Uses the tune-up feature with its tune-up policy subtype.
        /// </summary>
        public PerformanceSettingsVM(BaseVM parent) : this(parent, FeatureType.TuneupFeature, Protocol.Tuneup.SubTypeTuneupPolicy)
        {
        }

        /// <summary>
        /// The vulnerability page shows the same settings for its own policy (feature and policy
        /// subtype).
        /// </summary>
        public PerformanceSettingsVM(BaseVM parent, FeatureType featureType, string policySubType) : base(parent, ViewMode.View)
        {
            _featureType = featureType;
            _policySubType = policySubType;
            this.BtnCustomSettings_Click = new RelayCommand(this.CustomSettingsExecute);
            this.BtnCancel_Click = new RelayCommand(this.CancelExecute);
            // SaveCanExecute serves as the save command's enable check, and the radio setters also
            // call it directly.
            this.BtnSave_Click = new RelayCommand(this.SaveExecute, this.SaveCanExecute);
            this.BtnBackFromCustomSettings_Click = new RelayCommand(this.BackFromCustomSettingsExecute);
            ChkCategory_Checked = new RelayCommand(this.SelectionChangedExecute);
            _da = new FeaturesDataAccess();
        }


        /// <summary>
        /// Setting this to true runs the custom-settings command, which shows the custom panel and
        /// hides the saved label. It does not clear radSettingsRecommended_Checked, so the caller
        /// sets both, as RetrieveSettingsList does. On any change SaveCanExecute reruns to refresh
        /// the validation label, and its return value is ignored here.
        /// </summary>
        public bool radSettingsCustom_Checked
        {
            get
            {
                return _radSettingsCustom_Checked;
            }
            set
            {
                if (value != _radSettingsCustom_Checked)
                {
                    _radSettingsCustom_Checked = value;
                    NotifyPropertyChanged("radSettingsCustom_Checked");
                    if (value)
                    {
                        BtnCustomSettings_Click.Execute(this);
                    }
                    SaveCanExecute();
                }
            }
        }

        /// <summary>
        /// Setting this to true runs the back command, which hides the custom panel. While this is
        /// true, SaveCanExecute passes without checking categories.
        /// </summary>
        public bool radSettingsRecommended_Checked
        {
            get
            {
                return _radSettingsRecommended_Checked;
            }
            set
            {
                if (value != _radSettingsRecommended_Checked)
                {
                    _radSettingsRecommended_Checked = value;
                    NotifyPropertyChanged("radSettingsRecommended_Checked");
                    if (value)
                    {
                        BtnBackFromCustomSettings_Click.Execute(this);
                    }
                    SaveCanExecute();
                }
            }
        }

        /// <summary>
        /// A value not defined in SettingsSliderMode is still stored, but it leaves _sliderMode at
        /// its previous mode. The custom button shows only when the value equals Custom. Any set
        /// hides the changes-saved label and raises the change event, even when the value is
        /// unchanged.
        /// </summary>
        public int SliderPerformanceLevel_Value
        {
            get
            {
                return _sliderPerformanceLevel_Value;
            }
            set
            {
                _sliderPerformanceLevel_Value = value;
                if (Enum.IsDefined(typeof(SettingsSliderMode), _sliderPerformanceLevel_Value))
                {
                    _sliderMode = (SettingsSliderMode)_sliderPerformanceLevel_Value;
                }
                BtnCustomSettings_Visible = _sliderPerformanceLevel_Value == ((int)SettingsSliderMode.Custom);
                LblChangesSaved_Show = false;
                NotifyPropertyChanged("SliderPerformanceLevel_Value");
            }
        }

        public bool BtnCustomSettings_Visible
        {
            get
            {
                return _btnCustomSettings_Visible;
            }
            set
            {
                _btnCustomSettings_Visible = value;
                NotifyPropertyChanged("BtnCustomSettings_Visible");
            }
        }

        public bool LblChangesSaved_Show
        {
            get
            {
                return _lblChangesSaved_Show;
            }
            set
            {
                _lblChangesSaved_Show = value;
                NotifyPropertyChanged("LblChangesSaved_Show");
            }
        }

        public bool PnlCustomSettings_Visible
        {
            get
            {
                return _pnlCustomSettings_Visible;
            }
            set
            {
                _pnlCustomSettings_Visible = value;
                NotifyPropertyChanged("PnlCustomSettings_Visible");
            }
        }

        public ObservableCollection<TuneupCategoryObject> LstPerformanceSettings
        {
            get { return _lstPerformanceSettings; }
            set
            {
                _lstPerformanceSettings = value;
                NotifyPropertyChanged("LstPerformanceSettings");
            }
        }

        public bool LblNoSelectedCategories_Visible
        {
            get { return _lblNoSelectedCategories_Visible; }
            set
            {
                _lblNoSelectedCategories_Visible = value;
                NotifyPropertyChanged("LblNoSelectedCategories_Visible");
            }
        }

        public string NoCategorySelectedCaption
        {
            get { return _noCategorySelectedCaption; }
            set
            {
                _noCategorySelectedCaption = value;
                NotifyPropertyChanged("NoCategorySelectedCaption");
            }
        }

        /// <summary>
        /// Bound to the category checkboxes. It only hides the changes-saved label and leaves
        /// validation to SaveCanExecute.
        /// </summary>
        private void SelectionChangedExecute()
        {
            LblChangesSaved_Show = false;
        }

        private void CustomSettingsExecute()
        {
            PnlCustomSettings_Visible = true;
            LblChangesSaved_Show = false;
        }

        /// <summary>
        /// Validates the selection and, as a side effect, sets the error label and its caption.
        /// Recommended mode always passes. In custom mode the check fails when no category is
        /// selected, or when some non-SDK category is selected but no SDK category is. For example,
        /// A (SDK, off) with B (non-SDK, on) fails with the few-categories message, and turning A
        /// on makes it pass.
        /// </summary>
        private bool SaveCanExecute()
        {
            if (radSettingsRecommended_Checked)
            {
                LblNoSelectedCategories_Visible = false;

                return true;
            }

            // Checks if initial entry doesn't has any selected items
            if (LstPerformanceSettings != null)
            {
                if (LstPerformanceSettings.All(item => !item.Value))
                {
                    NoCategorySelectedCaption = Resx("JID_MCD_ERROR_NO_CATEGORIES_SELECTED");
                    LblNoSelectedCategories_Visible = true;
                    return false;
                }
            }

            // Checks that other items are not selected while no SDK item is selected
            if (LstPerformanceSettings?.Where(item => item.SDKValue)is { } sdkItems)
            {
                if (LstPerformanceSettings.Any(item => !item.SDKValue && item.Value))
                {
                    if (sdkItems.All(item => !item.Value))
                    {
                        NoCategorySelectedCaption = Resx("JID_MCD_ERROR_FEW_CATEGORIES_SELECTED");
                        LblNoSelectedCategories_Visible = true;
                        return false;
                    }
                }
            }

            LblNoSelectedCategories_Visible = false;

            return true;
        }

        /// <summary>
        /// Save belongs to the base class. The saved label is set only after Save returns, so an
        /// exception leaves it hidden.
        /// </summary>
        private void SaveExecute()
        {
            Save();
            LblChangesSaved_Show = true;
        }

        private void CancelExecute()
        {
            Refresh();
        }

        private void BackFromCustomSettingsExecute()
        {
            PnlCustomSettings_Visible = false;
            LblChangesSaved_Show = false;
        }

        /// <summary>
        /// Loads the policy for this feature and subtype, splits its categories by Visible, and
        /// sets the two radio properties from the stored slider mode. Custom is set first so that
        /// recommended can be derived from it, and each setter fires its command and reruns
        /// validation.
        /// </summary>
        private void RetrieveSettingsList()
        {
            var policies = new List<string> { _policySubType };

            var properties = _da.GetPolicies(_featureType, policies);
            var oTuneupPolicy = GetPolicy(properties);

            // Throws instead of showing an empty page when no policy of the expected subtype is
            // found.
            if (oTuneupPolicy == null)
            {
                throw new Exception("TuneupPolicyPacket.GetTuneupProperties returned null");
            }

            _invisibleCategoryList = new ObservableCollection<TuneupCategoryObject>(oTuneupPolicy.Properties.Where(item => item.Visible == false));

            LstPerformanceSettings = new ObservableCollection<TuneupCategoryObject>(oTuneupPolicy.Properties.Where(item => item.Visible == true));

            radSettingsCustom_Checked = SliderToIsCustom(oTuneupPolicy.GetSliderVal());
            radSettingsRecommended_Checked = !radSettingsCustom_Checked;
        }

        // The bool value controls whether the "simple" (recommended) or "advanced" (custom) screen is shown.
        private bool SliderToIsCustom(SettingsSliderMode mode)
        {
            return mode == SettingsSliderMode.Custom;
        }

        private SettingsSliderMode IsCustomToSliderMode(bool isCustom)
        {
            return isCustom ? SettingsSliderMode.Custom : SettingsSliderMode.Recommended;
        }

        /// <summary>
        /// Resets the panel and labels before loading, so each visit starts in the non-custom view.
        /// RetrieveSettingsList then reopens the panel if the stored mode is Custom.
        /// </summary>
        public override void PrepareToShow()
        {
            PnlCustomSettings_Visible = false;
            LblChangesSaved_Show = false;
            LblNoSelectedCategories_Visible = false;
            RetrieveSettingsList();
        }

        /// <summary>
        /// Re-reads the stored policy instead of reusing the loaded one. It then replaces the
        /// policy's categories with the edited visible list plus the untouched hidden list, and
        /// stores the radio choice as Recommended or Custom. Requires PrepareToShow to have loaded
        /// both lists first, because Union throws on a null source.
        /// </summary>
        public override void PrepareToSave()
        {
            var policies = new List<string> { _policySubType };

            var properties = _da.GetPolicies(_featureType, policies);
            var oTuneupPolicy = GetPolicy(properties);

            if (oTuneupPolicy == null)
            {
                throw new Exception("TuneupPolicyPacket.GetTuneupProperties returned null");
            }

            // Union keeps the visible categories first and skips any later element equal to one
            // already taken.
            oTuneupPolicy.Properties = LstPerformanceSettings.Union(_invisibleCategoryList).ToList();
            oTuneupPolicy.SetSliderVal(ExManagementConsoleServices.ProductType, IsCustomToSliderMode(radSettingsCustom_Checked));

            string jsonTuneup = TuneupPolicyPacket.ToJson(oTuneupPolicy, _policySubType);
            _da.SetPolicies(_featureType, new List<string> { jsonTuneup });

            // Rebuilds the visible list from what was written, replacing the collection instance
            // bound to the view.
            LstPerformanceSettings = new ObservableCollection<TuneupCategoryObject>(oTuneupPolicy.Properties.Where(item => item.Visible == true));
        }

        public override void PrepareToHide()
        {
            LblChangesSaved_Show = false;
        }

        /// <summary>
        /// Each policy subtype has its own reader; the save reads the policy the same way as the
        /// load (it read the tune-up policy with the vulnerability reader, which finds nothing).
        /// </summary>
        private TuneupPolicy GetPolicy(List<string> properties)
        {
            // Every subtype other than the vulnerability one is read with the tune-up reader.
            return _policySubType == Protocol.Tuneup.SubTypeVulnerabilityPolicy ? TuneupPolicyPacket.GetVulnerabilityPolicy(properties) : TuneupPolicyPacket.GetTuneupPolicy(properties);
        }

    }
}
