/*
 * On each show, reads the user rules packet and takes the rule of the user that the parent
 * WebSecurityProfileVM is editing. It shows that rule's block-all flag and its visible category
 * groups. Apply calls Save. PrepareToSave writes the flag, the custom filter type and the category
 * mask back into the same rule in the cached packet, then sends the whole packet. It relies on
 * PrepareToShow having loaded the packet and the user first. Cancel calls Refresh and writes
 * nothing itself.
 */
using Jalvivik.Common;
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ObjectModule.MyKids;
using Jalvivik.ObjectModule.WebFiltering;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM.WebSecurity
{
    /// <summary>
    /// Site categories of one profile: each visible category is allowed or blocked, and all sites
    /// can be blocked at once. The profile is the one WebSecurityProfileVM holds.
    /// </summary>
    public class WebSecuritySiteFiltersVM : BaseVM
    {
        private ObservableCollection<URLCategoryGroupItem> _lstCategories;
        private bool _chkBlockAllSites_Checked;
        private bool _lblChangesSaved_Show;
        /// <summary>
        /// Set by PrepareToShow and reused by PrepareToSave, so a save writes into the packet that
        /// was last loaded, together with every other user's rules in it.
        /// </summary>
        private myKidsRulesCollectionPolicyPacket _rulesPacket;
        private int _userToEdit;

        public ICommand BtnApply_Click { get; set; }
        public ICommand BtnCancel_Click { get; set; }

        public WebSecuritySiteFiltersVM(BaseVM parent) : base(parent, ViewMode.View)
        {
            BtnApply_Click = new WebSecuritySiteFiltersApplyCommand(this);
            BtnCancel_Click = new RelayCommand(() => Refresh());
        }

        public ObservableCollection<URLCategoryGroupItem> lstCategories
        {
            get { return _lstCategories; }
            set { if (value != _lstCategories) { _lstCategories = value; NotifyPropertyChanged(nameof(lstCategories)); } }
        }

        public bool chkBlockAllSites_Checked
        {
            get { return _chkBlockAllSites_Checked; }
            set { if (value != _chkBlockAllSites_Checked) { _chkBlockAllSites_Checked = value; NotifyPropertyChanged(nameof(chkBlockAllSites_Checked)); } }
        }

        public bool lblChangesSaved_Show
        {
            get { return _lblChangesSaved_Show; }
            set { if (value != _lblChangesSaved_Show) { _lblChangesSaved_Show = value; NotifyPropertyChanged(nameof(lblChangesSaved_Show)); } }
        }

        public override void PrepareToShow()
        {
            // Cleared on each show, so the label only reflects a save made since then.
            lblChangesSaved_Show = false;
            // The parent must be a WebSecurityProfileVM; otherwise the "as" cast gives null and
            // this line throws.
            _userToEdit = (Parent as WebSecurityProfileVM)._userToEdit;

            _rulesPacket = new FamilyProtectionDataAccess().GetUserRules();
            if (_rulesPacket == null)
                throw new Exception("FamilyProtectionDataAccess.GetUserRules returned null");

            // The profile's user ID is used as the index into the rules collection, both here and
            // again when saving.
            var rule = _rulesPacket.GetRulesCollection()[_userToEdit];
            chkBlockAllSites_Checked = rule.SiteFilters.BlockAllSites;
            lstCategories = new ObservableCollection<URLCategoryGroupItem>(rule.SiteFilters.CategoriesGroups.Where(c => c.visible));
        }

        internal void Apply()
        {
            Save();
        }

        /// <summary>
        /// The shown categories are edited in place in the rule, so the hidden ones are kept; the
        /// category mask is rebuilt from the full list.
        /// </summary>
        public override void PrepareToSave()
        {
            var rule = _rulesPacket.GetRulesCollection()[_userToEdit];
            rule.SiteFilters.BlockAllSites = chkBlockAllSites_Checked;
            // A save always marks the filter as custom, whatever type it had when it was loaded.
            rule.SiteFilters.FilterType = eMyKidsFilterType.eMyKidsFilterType_Custom;
            rule.SiteFilters.FilterCategoriesMask = NewtonsoftHelper.SerializesObject(rule.SiteFilters.CategoriesGroups);
            _rulesPacket.UpdateRule(rule);

            // The saved label shows only when SetRules returns true, and a false result leaves it
            // hidden.
            lblChangesSaved_Show = new FamilyProtectionDataAccess().SetRules(_rulesPacket);
        }
    }
}
