using Jalvivik.Common;
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ObjectModule.MyKids;
using Jalvivik.ObjectModule.WebFiltering;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM.FamilyProtection
{
    /// <summary>
    /// Site categories of one child profile: each shown category is allowed or blocked, and all
    /// sites can be blocked at once. The profile is the one FamilyProtectionProfileVM holds.
    /// </summary>
    public class FamilyProtectionSiteFiltersVM : BaseVM
    {
        private ObservableCollection<URLCategoryGroupItem> _lstCategories;
        private bool _chkBlockAllSites_Checked;
        private bool _lblChangesSaved_Show;
        private myKidsRulesCollectionPolicyPacket _rulesPacket;
        private int _userToEdit;

        public ICommand btnApply_Click { get; set; }
        public ICommand btnCancel_Click { get; set; }

        public ObservableCollection<URLCategoryGroupItem> lstCategories { get => _lstCategories; set => SetValue(ref _lstCategories, value); }
        public bool chkBlockAllSites_Checked { get => _chkBlockAllSites_Checked; set => SetValue(ref _chkBlockAllSites_Checked, value); }
        public bool lblChangesSaved_Show { get => _lblChangesSaved_Show; set => SetValue(ref _lblChangesSaved_Show, value); }

        public FamilyProtectionSiteFiltersVM(BaseVM parent) : base(parent, ViewMode.View)
        {
            btnApply_Click = new RelayCommand(() => Save());
            btnCancel_Click = new RelayCommand(() => Refresh());
        }

        public override void PrepareToShow()
        {
            lblChangesSaved_Show = false;
            _userToEdit = (Parent as FamilyProtectionProfileVM)._userToEdit;
            _rulesPacket = new FamilyProtectionDataAccess().GetUserRules();
            if (_rulesPacket == null) throw new Exception("FamilyProtectionDataAccess.GetUserRules returned null");

            var rule = _rulesPacket.GetRulesCollection()[_userToEdit];
            chkBlockAllSites_Checked = rule.SiteFilters.BlockAllSites;
            lstCategories = new ObservableCollection<URLCategoryGroupItem>(rule.SiteFilters.CategoriesGroups.Where(c => c.visible));
        }

        /// <summary>
        /// The shown categories are edited in place in the rule, so hidden ones are kept; the
        /// category mask is rebuilt from the full list.
        /// </summary>
        public override void PrepareToSave()
        {
            var rule = _rulesPacket.GetRulesCollection()[_userToEdit];
            rule.SiteFilters.BlockAllSites = chkBlockAllSites_Checked;
            rule.SiteFilters.FilterType = eMyKidsFilterType.eMyKidsFilterType_Custom;
            rule.SiteFilters.FilterCategoriesMask = NewtonsoftHelper.SerializesObject(rule.SiteFilters.CategoriesGroups);
            _rulesPacket.UpdateRule(rule);
            lblChangesSaved_Show = new FamilyProtectionDataAccess().SetRules(_rulesPacket);
        }
    }
}
