/*
 * Loads and shows one user's family-protection reports for a chosen day window and a chosen report
 * type. PrepareToShow takes the user SID from the parent profile view model and sets default
 * selections. ShowNow then calls one loader, which queries FamilyProtectionDataAccess and turns
 * the results into display lists. After loading, ShowNow sets the six panel flags so that only the
 * panel for the chosen report is visible. Whenever the day-window or report-type property changes,
 * the view model calls Refresh on itself. The back command asks the family protection page to show
 * its overview.
 */
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ManagementConsole.VM.Security;
using Jalvivik.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Jalvivik.ObjectModule.MyKids;
using Jalvivik.ManagementConsole.Net;

namespace Jalvivik.ManagementConsole.VM.FamilyProtection
{
    /// <summary>
    /// Each instance reports on one user at a time, held in _userToShow, and always reads data for
    /// the current lstDays_Value and lstContentType_Value.
    /// </summary>
    public class FamilyProtectionProfileReportsVM : BaseVM
    {
        #region private members
        /// <summary>
        /// The RelayCommand instances are created once in the constructor and are exposed read-only
        /// through btnBack_Click and btnRefresh_Click.
        /// </summary>
        readonly System.Windows.Input.ICommand _btnBack_Click;
        readonly System.Windows.Input.ICommand _btnRefresh_Click;
        /// <summary>
        /// Each list stays null until its loader first runs. Switching to another report leaves a
        /// list's earlier contents in place, and only its panel flag hides it.
        /// </summary>
        private List<SecuritySummaryRecord> _lstSummaryRecords = null;
        private List<CategoryPercentage> _lstTopXCategories = null;
        private List<FamilyProtectionHistoryItem> _lstHistoryRecords = null;
        private List<FamilyProtectionHistoryItem> _lstAllowedSites = null;
        private List<FamilyProtectionHistoryItem> _lstBlockedSites = null;
        private List<FamilyProtectionDomainByCount> _lstTopAllowedSites = null;
        private List<FamilyProtectionDomainByCount> _lstTopBlockedSites = null;

        /// <summary>
        /// After ShowNow, at most one of these flags is true: the one whose report-type string
        /// matches lstContentType_Value exactly. An unmatched value leaves all six false.
        /// </summary>
        private bool _pnlHistory_Show = false;
        private bool _pnlSummary_Show = false;
        private bool _pnlTopAllowedSites_Show = false;
        private bool _pnlTopBlockedSites_Show = false;
        private bool _pnlAllowedSites_Show = false;
        private bool _pnlBlockedSites_Show = false;

        /// <summary>
        /// Holds the day window as text, because each loader passes it through int.Parse. A value
        /// that is not numeric, or is null, throws before any data access runs.
        /// </summary>
        private string _lstDays_Value;
        /// <summary>
        /// Takes one of six case-sensitive keys: History, Summary, TopAllowedSites,
        /// TopBlockedSites, AllowedSites or BlockedSites. The same strings drive both the switch in
        /// ShowNow and the panel flags.
        /// </summary>
        private string _lstContentType_Value;
        /// <summary>
        /// Set only in PrepareToShow, and passed as the user argument to every data-access call.
        /// Loaders that run before it is set pass null.
        /// </summary>
        private string _userToShow;
        #endregion
        #region Support variables

        /// <summary>
        /// Like every setter here, this one raises PropertyChanged only when the value actually
        /// changes. Re-assigning the same flag in ShowNow therefore sends no notification.
        /// </summary>
        public bool pnlHistory_Show
        {
            get
            {
                return _pnlHistory_Show;
            }
            set
            {
                if (value != _pnlHistory_Show)
                {
                    _pnlHistory_Show = value;
                    NotifyPropertyChanged("pnlHistory_Show");
                }
            }
        }

        public bool pnlSummary_Show
        {
            get
            {
                return _pnlSummary_Show;
            }
            set
            {
                if (value != _pnlSummary_Show)
                {
                    _pnlSummary_Show = value;
                    NotifyPropertyChanged("pnlSummary_Show");
                }
            }
        }

        public bool pnlTopAllowedSites_Show
        {
            get
            {
                return _pnlTopAllowedSites_Show;
            }
            set
            {
                if (value != _pnlTopAllowedSites_Show)
                {
                    _pnlTopAllowedSites_Show = value;
                    NotifyPropertyChanged("pnlTopAllowedSites_Show");
                }
            }
        }

        public bool pnlTopBlockedSites_Show
        {
            get
            {
                return _pnlTopBlockedSites_Show;
            }
            set
            {
                if (value != _pnlTopBlockedSites_Show)
                {
                    _pnlTopBlockedSites_Show = value;
                    NotifyPropertyChanged("pnlTopBlockedSites_Show");
                }
            }
        }

        public bool pnlAllowedSites_Show
        {
            get
            {
                return _pnlAllowedSites_Show;
            }
            set
            {
                if (value != _pnlAllowedSites_Show)
                {
                    _pnlAllowedSites_Show = value;
                    NotifyPropertyChanged("pnlAllowedSites_Show");
                }
            }
        }

        public bool pnlBlockedSites_Show
        {
            get
            {
                return _pnlBlockedSites_Show;
            }
            set
            {
                if (value != _pnlBlockedSites_Show)
                {
                    _pnlBlockedSites_Show = value;
                    NotifyPropertyChanged("pnlBlockedSites_Show");
                }
            }
        }

        /// <summary>
        /// Changing this value raises PropertyChanged. The handler wired in the constructor reacts
        /// by calling Refresh, so a new selection from the view reloads the data.
        /// </summary>
        public string lstDays_Value
        {
            get { return _lstDays_Value; }
            set
            {
                if (value != _lstDays_Value)
                {
                    _lstDays_Value = value;
                    NotifyPropertyChanged("lstDays_Value");
                }
            }
        }

        /// <summary>
        /// Changing this value also triggers Refresh through the same handler, and it decides both
        /// which loader ShowNow calls and which panel becomes visible.
        /// </summary>
        public string lstContentType_Value
        {
            get { return _lstContentType_Value; }
            set
            {
                if (value != _lstContentType_Value)
                {
                    _lstContentType_Value = value;
                    NotifyPropertyChanged("lstContentType_Value");
                }
            }
        }

        public ICommand btnBack_Click { get { return _btnBack_Click; } }
        public ICommand btnRefresh_Click { get { return _btnRefresh_Click; } }


        #endregion
        #region Public Properties
        /// <summary>
        /// The list setters compare references, not contents. Each loader builds a new list with
        /// ToList, so every load notifies the view, even if the items are the same as before.
        /// </summary>
        public List<SecuritySummaryRecord> lstSummaryRecords
        {
            get
            {
                return _lstSummaryRecords;
            }
            set
            {
                if (value != _lstSummaryRecords)
                {
                    _lstSummaryRecords = value;
                    NotifyPropertyChanged("lstSummaryRecords");
                }
            }
        }

        public List<CategoryPercentage> lstTopXCategories
        {
            get
            {
                return _lstTopXCategories;
            }
            set
            {
                if (value != _lstTopXCategories)
                {
                    _lstTopXCategories = value;
                    NotifyPropertyChanged("lstTopXCategories");
                }
            }
        }

        public List<FamilyProtectionHistoryItem> lstHistoryRecords
        {
            get
            {
                return _lstHistoryRecords;
            }
            set
            {
                if (value != _lstHistoryRecords)
                {
                    _lstHistoryRecords = value;
                    NotifyPropertyChanged("lstHistoryRecords");
                }
            }
        }

        public List<FamilyProtectionHistoryItem> lstAllowedSites
        {
            get
            {
                return _lstAllowedSites;
            }
            set
            {
                if (value != _lstAllowedSites)
                {
                    _lstAllowedSites = value;
                    NotifyPropertyChanged("lstAllowedSites");
                }
            }
        }

        public List<FamilyProtectionHistoryItem> lstBlockedSites
        {
            get
            {
                return _lstBlockedSites;
            }
            set
            {
                if (value != _lstBlockedSites)
                {
                    _lstBlockedSites = value;
                    NotifyPropertyChanged("lstBlockedSites");
                }
            }
        }

        public List<FamilyProtectionDomainByCount> lstTopAllowedSites
        {
            get
            {
                return _lstTopAllowedSites;
            }
            set
            {
                if (value != _lstTopAllowedSites)
                {
                    _lstTopAllowedSites = value;
                    NotifyPropertyChanged("lstTopAllowedSites");
                }
            }
        }

        public List<FamilyProtectionDomainByCount> lstTopBlockedSites
        {
            get
            {
                return _lstTopBlockedSites;
            }
            set
            {
                if (value != _lstTopBlockedSites)
                {
                    _lstTopBlockedSites = value;
                    NotifyPropertyChanged("lstTopBlockedSites");
                }
            }
        }


        #endregion
        #region Ctro
        public FamilyProtectionProfileReportsVM(BaseVM parent)
            : base(parent, ViewMode.View)
        {
            // Subscribing to its own notifications turns a change of either selector into a
            // reload, without the view having to call the refresh command.
            PropertyChanged += FamilyProtectionProfileReportsVM_PropertyChanged;

            this._btnBack_Click = new RelayCommand(() => this.GoBack());
            this._btnRefresh_Click = new RelayCommand(() => this.Refresh());
        }
        #endregion

        #region Methods
        /// <summary>
        /// Only the two selector property names are handled. The list and panel-flag notifications
        /// raised during a load fall through here, so a load does not start another load.
        /// </summary>
        private void FamilyProtectionProfileReportsVM_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "lstDays_Value" || e.PropertyName == "lstContentType_Value")
            {
                this.Refresh();
            }
        }

        /// <summary>
        /// Parent must be a FamilyProtectionProfileVM. The as cast yields null for any other type,
        /// and reading _userToEditSID on that null throws a NullReferenceException.
        /// </summary>
        public override void PrepareToShow()
        {
            FamilyProtectionProfileVM vmProfile = Parent as FamilyProtectionProfileVM;

            _userToShow = vmProfile._userToEditSID;

            // If a default differs from the current value, its assignment raises the change
            // handler, which calls Refresh. The days are set before the content type, so a refresh
            // triggered by the days assignment still sees the earlier content type. ShowNow then
            // runs directly, so the data is loaded even when neither value changed.
            lstDays_Value = "180";
            lstContentType_Value = "Summary";
            ShowNow();
        }

        public override bool PrepareToRefresh()
        {
            // Blocks whichever thread calls this method for three seconds, before ShowNow reloads
            // the current report.
            System.Threading.Thread.Sleep(3000);

            ShowNow();
            return true;
        }

        private void ShowNow()
        {
            // Only the matching report is fetched, so each refresh makes the data-access calls for
            // one report type only. A value outside the six cases loads nothing.
            switch (lstContentType_Value)
            {
                case "History":
                    this.ShowHistory();
                    break;
                case "Summary":
                    this.ShowSummary();
                    break;
                case "TopAllowedSites":
                    this.ShowTopAllowedSites();
                    break;
                case "TopBlockedSites":
                    this.ShowTopBlockedSites();
                    break;
                case "AllowedSites":
                    this.ShowAllowedSites();
                    break;
                case "BlockedSites":
                    this.ShowBlockedSites();
                    break;
            }
            
            // The flags are set after the loader has assigned its list, so the panel that becomes
            // visible already holds the new data.
            this.pnlHistory_Show = (this.lstContentType_Value == "History");
            this.pnlSummary_Show = (this.lstContentType_Value == "Summary");
            this.pnlTopAllowedSites_Show = (this.lstContentType_Value == "TopAllowedSites");
            this.pnlTopBlockedSites_Show = (this.lstContentType_Value == "TopBlockedSites");
            this.pnlAllowedSites_Show = (this.lstContentType_Value == "AllowedSites");
            this.pnlBlockedSites_Show = (this.lstContentType_Value == "BlockedSites");
        }

        /// <summary>
        /// Builds the two summary views from two data-access calls that share the same user and day
        /// window.
        /// </summary>
        private void ShowSummary()
        {
            FamilyProtectionDataAccess dal = new FamilyProtectionDataAccess();
            OverAllURLCategoryBreakDown categoriesBreakdown = dal.GetOverAllURLCategoryBreakDown(_userToShow, int.Parse(lstDays_Value));
            // Each bar length is the category's share relative to the largest share: fPercent /
            // 100 / (max / 100), which equals fPercent / max. With a maximum of 40 and an entry of
            // 10, the result is 0.25, and the largest entry gets 1. A zero entry short-circuits to
            // 0, so if the maximum is 0 no division runs. An empty breakdownList never calls the
            // lambda, so Max is never called on an empty list and the result is an empty list.
            // Name_t is the category name shortened by TrimEndWithDots to a limit of 30.
            this.lstTopXCategories = categoriesBreakdown.breakdownList.Select(b => new CategoryPercentage()
            {
                Name = b.GroupCategory,
                Name_t = Common.StringExtension.TrimEndWithDots(b.GroupCategory, 30),
                Percentage = b.Percent.ToString() + "%",
                fPercentage = b.fPercent == 0 ? 0 : b.fPercent / 100 / (categoriesBreakdown.breakdownList.Max(b2 => b2.fPercent) / 100)
            }).ToList();

            // Produces exactly three rows: the allowed percentage, the blocked percentage and the
            // total count. Each row gets a localized suffix with a leading space, so the number
            // and the label read as one phrase.
            MyKidsUserDomainStatistics domainStats = dal.GetMyKidsUserDomainStatistics(_userToShow, int.Parse(lstDays_Value));
            lstSummaryRecords = new List<SecuritySummaryRecord>() { 
            new SecuritySummaryRecord() {Description = domainStats.AllowedPercentage.ToString() + "%", DescriptionPostFix = " " + Resx("JID_MC_COLUMNHEADER_ALLOWED_SITES")},
            new SecuritySummaryRecord() {Description = domainStats.BlockedPercentage.ToString() + "%", DescriptionPostFix = " " + Resx("JID_MC_COLUMNHEADER_BLOCKED_SITES")},
            new SecuritySummaryRecord() {Description = domainStats.Total.ToString(), DescriptionPostFix = " " + Resx("JID_MC_COLUMNHEADER_TOTAL_SITES")}
            };
        }

        /// <summary>
        /// If GetHistory returns null, lstHistoryRecords keeps its previous value instead of being
        /// cleared.
        /// </summary>
        private void ShowHistory()
        {
            FamilyProtectionDataAccess dal = new FamilyProtectionDataAccess();
            List<HistoryItem> historyList = dal.GetHistory(_userToShow, int.Parse(lstDays_Value));
            if (historyList != null)
            {
                // TimePrefix and TimePostfix split TimeDescription around the text of TimeDecimal,
                // so the number can be shown on its own. For example, "5 minutes ago" with
                // TimeDecimal 5 gives the prefix "" and the postfix " minutes ago". If that text
                // does not appear, the whole description becomes the prefix and the postfix is
                // empty. DomainDisplay and CategoryDisplay are shortened to a limit of 45, while
                // Domain and Category keep the full values. IsDenied is always the opposite of
                // IsAllowed.
                lstHistoryRecords = historyList.Select(h => new FamilyProtectionHistoryItem()
                {
                    DomainDisplay = Utils.GetTruncatedPathString(h.Domain, 45),
                    CategoryDisplay = Utils.GetTruncatedPathString(h.GroupCategory, 45),
                    Action = h.Action,
                    Domain = h.Domain,
                    Category = h.GroupCategory,
                    Time = h.TimeDecimal,
                    TimePrefix = (h.TimeDescription.IndexOf(h.TimeDecimal.ToString()) == -1) ? h.TimeDescription : h.TimeDescription.Remove(h.TimeDescription.IndexOf(h.TimeDecimal.ToString())),
                    TimePostfix = (h.TimeDescription.IndexOf(h.TimeDecimal.ToString()) == -1) ? string.Empty : h.TimeDescription.Remove(0, h.TimeDescription.IndexOf(h.TimeDecimal.ToString()) + h.TimeDecimal.ToString().Length),
                    Reason = h.Reason,
                    IsAllowed = h.Allowed,
                    IsDenied = h.Allowed == false
                }).ToList();
            }
        }

        /// <summary>
        /// Maps each domain and its occurrence count into display rows. The count is turned into a
        /// string for the view, and a null result leaves the previous list in place.
        /// </summary>
        private void ShowTopAllowedSites()
        {
            FamilyProtectionDataAccess dal = new FamilyProtectionDataAccess();
            List<DomainByCount> categoriesByCount = dal.GetTopAllowedSites(_userToShow, int.Parse(lstDays_Value));
            if (categoriesByCount != null)
            {
                lstTopAllowedSites = categoriesByCount.Select(h => new FamilyProtectionDomainByCount()
                {
                    Domain = h.Domain,
                    Count = h.OccurrencesCount.ToString()
                }).ToList();
            }
        }

        /// <summary>
        /// Works the same way as ShowTopAllowedSites, but reads from GetTopBlockedSites and fills
        /// lstTopBlockedSites.
        /// </summary>
        private void ShowTopBlockedSites()
        {
            FamilyProtectionDataAccess dal = new FamilyProtectionDataAccess();
            List<DomainByCount> categoriesByCount = dal.GetTopBlockedSites(_userToShow, int.Parse(lstDays_Value));
            if (categoriesByCount != null)
            {
                lstTopBlockedSites = categoriesByCount.Select(h => new FamilyProtectionDomainByCount()
                {
                    Domain = h.Domain,
                    Count = h.OccurrencesCount.ToString()
                }).ToList();
            }
        }

        /// <summary>
        /// Uses the same item mapping as ShowHistory, including the time split and the 45-character
        /// display limits, but reads from GetAllowedSitesHistory and fills lstAllowedSites.
        /// </summary>
        private void ShowAllowedSites()
        {
            FamilyProtectionDataAccess dal = new FamilyProtectionDataAccess();
            List<HistoryItem> historyList = dal.GetAllowedSitesHistory(_userToShow, int.Parse(lstDays_Value));
            if (historyList != null)
            {
                lstAllowedSites = historyList.Select(h => new FamilyProtectionHistoryItem()
                {
                    DomainDisplay = Utils.GetTruncatedPathString(h.Domain, 45),
                    CategoryDisplay = Utils.GetTruncatedPathString(h.GroupCategory, 45),
                    Action = h.Action,
                    Domain = h.Domain,
                    Category = h.GroupCategory,
                    Time = h.TimeDecimal,
                    TimePrefix = (h.TimeDescription.IndexOf(h.TimeDecimal.ToString()) == -1) ? h.TimeDescription : h.TimeDescription.Remove(h.TimeDescription.IndexOf(h.TimeDecimal.ToString())),
                    TimePostfix = (h.TimeDescription.IndexOf(h.TimeDecimal.ToString()) == -1) ? string.Empty : h.TimeDescription.Remove(0, h.TimeDescription.IndexOf(h.TimeDecimal.ToString()) + h.TimeDecimal.ToString().Length),
                    Reason = h.Reason,
                    IsAllowed = h.Allowed,
                    IsDenied = h.Allowed == false
                }).ToList();
            }
        }

        /// <summary>
        /// Uses the same item mapping as ShowHistory, but reads from GetBlockedSitesHistory and
        /// fills lstBlockedSites. A null result keeps the earlier list.
        /// </summary>
        private void ShowBlockedSites()
        {
            FamilyProtectionDataAccess dal = new FamilyProtectionDataAccess();
            List<HistoryItem> historyList = dal.GetBlockedSitesHistory(_userToShow, int.Parse(lstDays_Value));
            if (historyList != null)
            {
                lstBlockedSites = historyList.Select(h => new FamilyProtectionHistoryItem()
                {
                    DomainDisplay = Utils.GetTruncatedPathString(h.Domain, 45),
                    CategoryDisplay = Utils.GetTruncatedPathString(h.GroupCategory, 45),
                    Action = h.Action,
                    Domain = h.Domain,
                    Category = h.GroupCategory,
                    Time = h.TimeDecimal,
                    TimePrefix = (h.TimeDescription.IndexOf(h.TimeDecimal.ToString()) == -1) ? h.TimeDescription : h.TimeDescription.Remove(h.TimeDescription.IndexOf(h.TimeDecimal.ToString())),
                    TimePostfix = (h.TimeDescription.IndexOf(h.TimeDecimal.ToString()) == -1) ? string.Empty : h.TimeDescription.Remove(0, h.TimeDescription.IndexOf(h.TimeDecimal.ToString()) + h.TimeDecimal.ToString().Length),
                    Reason = h.Reason,
                    IsAllowed = h.Allowed,
                    IsDenied = h.Allowed == false
                }).ToList();
            }
        }
        /// <summary>
        /// Reaches the family protection page through ViewNavigation.MainWindow and casts its NVM
        /// to FamilyProtectionPageVM. If NVM is not that type, the cast yields null and the call
        /// throws.
        /// </summary>
        private void GoBack()
        {
            (ViewNavigation.MainWindow.vmFamilyProtectionPage.NVM as FamilyProtectionPageVM).vmOverview.Show(true, null);
        }
        #endregion
    }
}
