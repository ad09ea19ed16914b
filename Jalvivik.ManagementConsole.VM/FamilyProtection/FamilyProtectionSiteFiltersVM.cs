using Jalvivik.Common;
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ObjectModule.MyKids;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM.FamilyProtection
{
    /// <summary>
    /// Site filters of one child profile: the categories (each allowed or blocked, or all sites
    /// blocked at once) on one panel, the sites allowed or blocked by name on the other. The
    /// profile is the one FamilyProtectionProfileVM holds.
    /// </summary>
    public class FamilyProtectionSiteFiltersVM : BaseVM
    {
        public const string PANEL_CATEGORIES = "Categories";
        public const string PANEL_WEBSITES = "Websites";

        private ObservableCollection<WebsiteCategory> _lstWebsiteCategories;
        private ObservableCollection<Website> _lstSpecificWebsites;
        private bool _chkBlockAllSites_Checked;
        private bool _lblChangesSaved_Show;
        private string _newWebsiteURL;
        private bool _newWebsiteAllowed;
        private string _selectedPanel = PANEL_CATEGORIES;
        private myKidsRulesCollectionPolicyPacket _rulesPacket;
        private int _userToEdit;

        public ICommand BtnApply_Click { get; set; }
        public ICommand BtnCancel_Click { get; set; }
        public ICommand BtnAddClick { get; set; }
        public ICommand BtnRemoveClick { get; set; }
        public ICommand ReplacePanelContent { get; set; }

        public ObservableCollection<WebsiteCategory> LstWebsiteCategories { get => _lstWebsiteCategories; set => SetValue(ref _lstWebsiteCategories, value); }
        public ObservableCollection<Website> LstSpecificWebsites { get => _lstSpecificWebsites; set => SetValue(ref _lstSpecificWebsites, value); }
        public bool chkBlockAllSites_Checked { get => _chkBlockAllSites_Checked; set => SetValue(ref _chkBlockAllSites_Checked, value); }
        public bool lblChangesSaved_Show { get => _lblChangesSaved_Show; set => SetValue(ref _lblChangesSaved_Show, value); }
        public string NewWebsiteURL { get => _newWebsiteURL; set => SetValue(ref _newWebsiteURL, value); }

        /// <summary>
        /// Whether the next site added is allowed (else blocked).
        /// </summary>
        public bool NewWebsiteAllowed { get => _newWebsiteAllowed; set => SetValue(ref _newWebsiteAllowed, value); }

        public string SelectedPanel
        {
            get { return _selectedPanel; }
            set
            {
                // The visibility flags are computed from SelectedPanel, so they are announced only
                // when the panel really changes.
                if (SetValue(ref _selectedPanel, value))
                {
                    NotifyPropertyChanged(nameof(pnlCategories_Visible));
                    NotifyPropertyChanged(nameof(pnlWebsites_Visible));
                }
            }
        }

        /// <summary>
        /// Any value other than PANEL_WEBSITES, including null, shows the categories, so exactly
        /// one panel is ever visible.
        /// </summary>
        public bool pnlCategories_Visible => SelectedPanel != PANEL_WEBSITES;
        public bool pnlWebsites_Visible => SelectedPanel == PANEL_WEBSITES;

        public FamilyProtectionSiteFiltersVM(BaseVM parent) : base(parent, ViewMode.View)
        {
            BtnApply_Click = new RelayCommand(() => Save());
            BtnCancel_Click = new RelayCommand(() => Refresh());
            BtnAddClick = new RelayCommand(() => AddWebsite(NewWebsiteURL, NewWebsiteAllowed));
            // Removing only drops the site from the list; the rule changes only when Apply runs
            // Store.
            BtnRemoveClick = new RelayCommand<Website>(site => LstSpecificWebsites?.Remove(site));
            ReplacePanelContent = new RelayCommand<string>(panel => SelectedPanel = panel);
        }

        public override void PrepareToShow()
        {
            // Hidden on every showing, so the notice from an earlier save does not carry over.
            lblChangesSaved_Show = false;
            // Parent must be a FamilyProtectionProfileVM; its _userToEdit picks this profile's
            // rule in the collection.
            _userToEdit = (Parent as FamilyProtectionProfileVM)._userToEdit;
            // The whole packet is kept so that PrepareToSave edits and sends this same packet,
            // with the other profiles' rules as fetched.
            _rulesPacket = new FamilyProtectionDataAccess().GetUserRules();
            if (_rulesPacket == null) throw new Exception("FamilyProtectionDataAccess.GetUserRules returned null");

            Load(_rulesPacket.GetRulesCollection()[_userToEdit]);
        }

        /// <summary>
        /// Shows the site filters of a rule; the categories stay the rule's own objects, so their
        /// switches edit the rule.
        /// </summary>
        public void Load(MyKidsRule rule)
        {
            chkBlockAllSites_Checked = rule.SiteFilters.BlockAllSites;
            // Categories with visible false are left out of the list but stay in CategoriesGroups,
            // so Store keeps them in the mask.
            LstWebsiteCategories = new ObservableCollection<WebsiteCategory>(
                (rule.SiteFilters.CategoriesGroups ?? new List<ObjectModule.WebFiltering.URLCategoryGroupItem>())
                .Where(c => c.visible)
                .Select(c => new WebsiteCategory(c)));

            // Allowed and blocked sites are merged into one list sorted by URL; a name present in
            // both dictionaries appears twice, once in each state.
            var sites = (rule.SiteFilters.CustomSitesAllowed ?? new Dictionary<string, int>()).Keys.Select(k => new Website() { URL = k, IsAllowed = true })
                .Concat((rule.SiteFilters.CustomSitesBlocked ?? new Dictionary<string, int>()).Keys.Select(k => new Website() { URL = k, IsAllowed = false }));
            LstSpecificWebsites = new ObservableCollection<Website>(sites.OrderBy(s => s.URL));
            NewWebsiteURL = string.Empty;
        }

        /// <summary>
        /// Adds a site by name (trimmed, lower case); an empty name or one already listed adds
        /// nothing.
        /// </summary>
        public bool AddWebsite(string url, bool allowed)
        {
            // Trimmed and lower-cased, so " A.com " and "a.com" are the same entry.
            var name = url?.Trim().ToLowerInvariant();
            // A site already listed keeps its allowed state; adding it again with the other state
            // does not flip it.
            if (string.IsNullOrEmpty(name) || LstSpecificWebsites == null || LstSpecificWebsites.Any(s => s.URL == name))
            {
                return false;
            }
            LstSpecificWebsites.Add(new Website() { URL = name, IsAllowed = allowed });
            // The input is cleared only on success, so a rejected name stays in the box.
            NewWebsiteURL = string.Empty;
            return true;
        }

        /// <summary>
        /// Writes the page into the rule: the block-all switch, the category mask rebuilt from the
        /// full category list (hidden ones kept), and the allowed and blocked sites. Sites kept
        /// from before keep their stored value; new ones get 0, as the service adds them.
        /// </summary>
        public void Store(MyKidsRule rule)
        {
            // Read before the dictionaries are replaced, so kept sites can carry over their stored
            // values.
            var oldAllowed = rule.SiteFilters.CustomSitesAllowed ?? new Dictionary<string, int>();
            var oldBlocked = rule.SiteFilters.CustomSitesBlocked ?? new Dictionary<string, int>();

            rule.SiteFilters.BlockAllSites = chkBlockAllSites_Checked;
            // Saving always sets the filter type to Custom, whatever it was before.
            rule.SiteFilters.FilterType = eMyKidsFilterType.eMyKidsFilterType_Custom;
            // The full list is serialized, hidden entries included; the category switches reach it
            // because WebsiteCategory writes to these items.
            rule.SiteFilters.FilterCategoriesMask = NewtonsoftHelper.SerializesObject(rule.SiteFilters.CategoriesGroups);
            // ToDictionary throws on a repeated key; keys do not repeat here because Load takes
            // dictionary keys and AddWebsite rejects names already listed.
            rule.SiteFilters.CustomSitesAllowed = LstSpecificWebsites.Where(s => s.IsAllowed)
                .ToDictionary(s => s.URL, s => oldAllowed.ContainsKey(s.URL) ? oldAllowed[s.URL] : 0);
            rule.SiteFilters.CustomSitesBlocked = LstSpecificWebsites.Where(s => !s.IsAllowed)
                .ToDictionary(s => s.URL, s => oldBlocked.ContainsKey(s.URL) ? oldBlocked[s.URL] : 0);
        }

        public override void PrepareToSave()
        {
            // The same rule is fetched again from the kept packet, then stored and updated in the
            // packet before the whole packet is sent.
            var rule = _rulesPacket.GetRulesCollection()[_userToEdit];
            Store(rule);
            _rulesPacket.UpdateRule(rule);
            // The saved notice reflects what SetRules returns, so a false result leaves it hidden.
            lblChangesSaved_Show = new FamilyProtectionDataAccess().SetRules(_rulesPacket);
        }
    }
}
