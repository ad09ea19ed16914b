/*
 * Loads web-filtering reports for one user and exposes them as bindable lists and panel-visibility
 * flags. PrepareToShow takes the user SID from the web security page's profile view model, sets
 * the defaults of 7 days and the Summary report, and calls ShowNow. ShowNow picks one loader from
 * lstContentType_Value; each loader queries FamilyProtectionDataAccess with the user and the
 * parsed day count and maps the results into the display types declared here. ShowNow then sets
 * the visibility flag for that report. Later changes to the day count or report type reload
 * through the class's own PropertyChanged handler, and the back command returns to the page's
 * overview.
 */
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ManagementConsole.VM.Security;
using Jalvivik.ObjectModule.MyKids;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM.WebSecurity
{
    /// <summary>
    /// One bar of the category breakdown: Percentage is the label text, and fPercentage is the bar
    /// length scaled against the largest category, which gets 1.
    /// </summary>
    public class CategoryPercentage
    {
        public string Name { get; set; }
        public string Percentage { get; set; }
        public float fPercentage { get; set; }
    }

    /// <summary>
    /// Row for the history, allowed-sites and blocked-sites lists. The Display fields hold
    /// truncated copies of Domain and Category, and TimePrefix, Time and TimePostfix split one time
    /// description so the number can be shown on its own.
    /// </summary>
    public class WebSecurityHistoryItem
    {
        public int UserId { get; set; }
        public string Action { get; set; }
        public string Domain { get; set; }
        public string Category { get; set; }
        public string TimePrefix { get; set; }
        public string Time { get; set; }
        public string TimePostfix { get; set; }
        public string Reason { get; set; }
        /// <summary>
        /// The loaders below always set this to the negation of IsAllowed.
        /// </summary>
        public bool IsDenied { get; set; }
        public bool IsAllowed { get; set; }
        public string DomainDisplay { get; set; }
        public string CategoryDisplay { get; set; }
    }

    /// <summary>
    /// A domain with its visit count, already converted to text for display.
    /// </summary>
    public class WebSecurityDomainByCount
    {
        public string Domain { get; set; }
        public string Count { get; set; }
    }

    public class WebSecurityProfileReportsVM : BaseVM
    {
        /// <summary>
        /// Both commands are created once in the constructor and exposed through read-only
        /// properties for binding.
        /// </summary>
        private readonly ICommand _btnBack_Click;
        private readonly ICommand _btnRefresh_Click;

        /// <summary>
        /// A loader replaces each list with a new one rather than editing it in place. The setters
        /// compare by reference, so every new list raises a change notification.
        /// </summary>
        private List<SecuritySummaryRecord> _lstSummaryRecords;
        private List<CategoryPercentage> _lstTopXCategories;
        private List<WebSecurityHistoryItem> _lstHistoryRecords;
        private List<WebSecurityHistoryItem> _lstAllowedSites;
        private List<WebSecurityHistoryItem> _lstBlockedSites;
        private List<WebSecurityDomainByCount> _lstTopAllowedSites;
        private List<WebSecurityDomainByCount> _lstTopBlockedSites;
        
        /// <summary>
        /// Visibility of the six report panels. ShowNow sets at most one of them to true, the one
        /// matching lstContentType_Value.
        /// </summary>
        private bool _pnlHistory_Show;
        private bool _pnlSummary_Show;
        private bool _pnlTopAllowedSites_Show;
        private bool _pnlTopBlockedSites_Show;
        private bool _pnlAllowedSites_Show;
        private bool _pnlBlockedSites_Show;

        /// <summary>
        /// Day count held as text. Every loader parses it with Int32.Parse, so a null or
        /// non-numeric value makes the load throw.
        /// </summary>
        private string _lstDays_Value;
        /// <summary>
        /// Report key: History, Summary, TopAllowedSites, TopBlockedSites, AllowedSites or
        /// BlockedSites. Any other value loads nothing and hides every panel.
        /// </summary>
        private string _lstContentType_Value;
        /// <summary>
        /// SID of the user whose reports are shown. PrepareToShow sets it, and every data-access
        /// query receives it.
        /// </summary>
        private string _userToShow;

        /// <summary>
        /// This setter and the ones below notify only when the value changes. Assigning the same
        /// value again causes no redraw and, for the two filter values, no reload.
        /// </summary>
        public bool pnlHistory_Show
        {
            get { return _pnlHistory_Show; }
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
            get { return _pnlSummary_Show; }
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
            get { return _pnlTopAllowedSites_Show; }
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
            get { return _pnlTopBlockedSites_Show; }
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
            get { return _pnlAllowedSites_Show; }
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
            get { return _pnlBlockedSites_Show; }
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
        /// Changing this value triggers the inherited Refresh through the handler attached in the
        /// constructor, as changing lstContentType_Value does.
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

        public ICommand btnBack_Click
        {
            get { return _btnBack_Click; }
        }

        public ICommand btnRefresh_Click
        {
            get { return _btnRefresh_Click; }
        }

        /// <summary>
        /// ShowSummary fills this with three rows: allowed percentage, blocked percentage and total
        /// site count.
        /// </summary>
        public List<SecuritySummaryRecord> lstSummaryRecords
        {
            get { return _lstSummaryRecords; }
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
            get { return _lstTopXCategories; }
            set
            {
                if (value != _lstTopXCategories)
                {
                    _lstTopXCategories = value;
                    NotifyPropertyChanged("lstTopXCategories");
                }
            }
        }

        public List<WebSecurityHistoryItem> lstHistoryRecords
        {
            get { return _lstHistoryRecords; }
            set
            {
                if (value != _lstHistoryRecords)
                {
                    _lstHistoryRecords = value;
                    NotifyPropertyChanged("lstHistoryRecords");
                }
            }
        }

        public List<WebSecurityHistoryItem> lstAllowedSites
        {
            get { return _lstAllowedSites; }
            set
            {
                if (value != _lstAllowedSites)
                {
                    _lstAllowedSites = value;
                    NotifyPropertyChanged("lstAllowedSites");
                }
            }
        }

        public List<WebSecurityHistoryItem> lstBlockedSites
        {
            get { return _lstBlockedSites; }
            set
            {
                if (value != _lstBlockedSites)
                {
                    _lstBlockedSites = value;
                    NotifyPropertyChanged("lstBlockedSites");
                }
            }
        }

        public List<WebSecurityDomainByCount> lstTopAllowedSites
        {
            get { return _lstTopAllowedSites; }
            set
            {
                if (value != _lstTopAllowedSites)
                {
                    _lstTopAllowedSites = value;
                    NotifyPropertyChanged("lstTopAllowedSites");
                }
            }
        }

        public List<WebSecurityDomainByCount> lstTopBlockedSites
        {
            get { return _lstTopBlockedSites; }
            set
            {
                if (value != _lstTopBlockedSites)
                {
                    _lstTopBlockedSites = value;
                    NotifyPropertyChanged("lstTopBlockedSites");
                }
            }
        }

        /// <summary>
        /// The view model opens in ViewMode.View. Subscribing to its own PropertyChanged lets the
        /// two filter values reload the report whenever the user changes them.
        /// </summary>
        public WebSecurityProfileReportsVM(BaseVM parent)
            : base(parent, ViewMode.View)
        {
            PropertyChanged += WebSecurityProfileReportsVM_PropertyChanged;

            // The Back and Refresh buttons bind to these RelayCommands. Refresh is the inherited
            // method that the filter handler also calls.
            _btnBack_Click = new RelayCommand(GoBack);
            _btnRefresh_Click = new RelayCommand(Refresh);
        }

        /// <summary>
        /// The names compared here must match the strings passed to NotifyPropertyChanged in the
        /// setters; if either side is renamed, the automatic reload stops.
        /// </summary>
        private void WebSecurityProfileReportsVM_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "lstDays_Value" || e.PropertyName == "lstContentType_Value")
            {
                Refresh();
            }
        }

        public override void PrepareToShow()
        {
            // The as-cast yields null when NVM is not a WebSecurityPageVM, and this member access
            // then throws a NullReferenceException.
            _userToShow = (ViewNavigation.MainWindow.vmWebSecurityPage.NVM as WebSecurityPageVM).vmProfile._userToEditSID;

            // The filters are reset on every show. If a value differs from the previous one, its
            // notification also reaches the handler and calls Refresh, in addition to the direct
            // ShowNow below.
            lstDays_Value = "7";
            lstContentType_Value = "Summary";

            ShowNow();
        }

        public override bool PrepareToRefresh()
        {
            // Blocks the calling thread for three seconds, then reloads whichever report is
            // currently selected and reports success.
            Thread.Sleep(3000);
            
            ShowNow();
            return true;
        }

        private void ShowNow()
        {
            // A null or unrecognised value matches no case, so nothing is loaded and every flag
            // below becomes false.
            switch (lstContentType_Value)
            {
                case "History":
                    ShowHistory();
                    break;
                case "Summary":
                    ShowSummary();
                    break;
                case "TopAllowedSites":
                    ShowTopAllowedSites();
                    break;
                case "TopBlockedSites":
                    ShowTopBlockedSites();
                    break;
                case "AllowedSites":
                    ShowAllowedSites();
                    break;
                case "BlockedSites":
                    ShowBlockedSites();
                    break;
            }

            // The flags are set after loading, so a panel becomes visible with its list already
            // filled.
            pnlHistory_Show = (lstContentType_Value == "History");
            pnlSummary_Show = (lstContentType_Value == "Summary");
            pnlTopAllowedSites_Show = (lstContentType_Value == "TopAllowedSites");
            pnlTopBlockedSites_Show = (lstContentType_Value == "TopBlockedSites");
            pnlAllowedSites_Show = (lstContentType_Value == "AllowedSites");
            pnlBlockedSites_Show = (lstContentType_Value == "BlockedSites");
        }

        private void ShowSummary()
        {
            var fpda = new FamilyProtectionDataAccess();

            var overallBreakDown = fpda.GetOverAllURLCategoryBreakDown(_userToShow, Int32.Parse(lstDays_Value));
            // fPercentage is fPercent divided by the largest fPercent in the list, because the two
            // divisions by 100 cancel out. For example, fPercent 25 with a maximum of 50 gives
            // 0.5. The zero check returns 0 before any division. An empty list never runs the
            // lambda, so Max is never called on an empty sequence.
            lstTopXCategories = overallBreakDown.breakdownList.Select(
                b => new CategoryPercentage
                {
                    Name = b.GroupCategory,
                    Percentage = b.Percent + "%",
                    fPercentage = (b.fPercent == 0) ? 0 : b.fPercent / 100 / (overallBreakDown.breakdownList.Max(b2 => b2.fPercent) / 100)
                }).ToList();

            var siteStats = fpda.GetMyKidsUserDomainStatistics(_userToShow, Int32.Parse(lstDays_Value));
            // Builds three summary rows, each a value plus a localized column caption. The leading
            // space in the caption lets the value and caption read as one phrase.
            lstSummaryRecords = new List<SecuritySummaryRecord>()
            {
                new SecuritySummaryRecord
                {
                    Description = siteStats.AllowedPercentage + "%",
                    DescriptionPostFix = " " + Resx("JID_MC_COLUMNHEADER_ALLOWED_SITES")
                },
                new SecuritySummaryRecord
                {
                    Description = siteStats.BlockedPercentage + "%",
                    DescriptionPostFix = " " + Resx("JID_MC_COLUMNHEADER_BLOCKED_SITES")
                },
                new SecuritySummaryRecord
                {
                    Description = siteStats.Total.ToString(),
                    DescriptionPostFix = " " + Resx("JID_MC_COLUMNHEADER_TOTAL_SITES")
                }
            };
        }

        private void ShowHistory()
        {
            // Each loader creates its own data-access object for the query it runs.
            var fpda = new FamilyProtectionDataAccess();

            List<HistoryItem> myKidsHistory = fpda.GetHistory(_userToShow, Int32.Parse(lstDays_Value));

            // A null result leaves lstHistoryRecords unchanged, so the panel keeps showing the
            // previously loaded rows.
            if (myKidsHistory != null)
            {
                // Domain and category are shortened for display to 30 and 20 characters by
                // Utils.GetTruncatedPathString. TimePrefix and TimePostfix are the parts of
                // TimeDescription before and after the first occurrence of TimeDecimal. For
                // example, "visited 5 min ago" with TimeDecimal "5" gives "visited " and " min
                // ago". If TimeDecimal does not occur, the whole description becomes the prefix
                // and the postfix is empty.
                lstHistoryRecords =
                    myKidsHistory.Select(h => new WebSecurityHistoryItem
                    {
                        DomainDisplay = Utils.GetTruncatedPathString(h.Domain, 30),
                        CategoryDisplay = Utils.GetTruncatedPathString(h.GroupCategory, 20),
                        Action = h.Action,
                        Domain = h.Domain,
                        Category = h.GroupCategory,
                        Time = h.TimeDecimal,
                        TimePrefix = (h.TimeDescription.IndexOf(h.TimeDecimal.ToString()) == -1 ? h.TimeDescription : h.TimeDescription.Remove(h.TimeDescription.IndexOf(h.TimeDecimal.ToString()))),
                        TimePostfix = (h.TimeDescription.IndexOf(h.TimeDecimal.ToString()) == -1 ? String.Empty : h.TimeDescription.Remove(0, h.TimeDescription.IndexOf(h.TimeDecimal.ToString()) + h.TimeDecimal.ToString().Length)),
                        Reason = h.Reason,
                        IsAllowed = h.Allowed,
                        IsDenied = !h.Allowed
                    }).ToList();
            }
        }

        /// <summary>
        /// Loads the most-visited allowed domains for the user and period. Counts are converted to
        /// text because WebSecurityDomainByCount stores them as strings.
        /// </summary>
        private void ShowTopAllowedSites()
        {
            var fpda = new FamilyProtectionDataAccess();
            
            List<DomainByCount> myKidsHistory = fpda.GetTopAllowedSites(_userToShow, Int32.Parse(lstDays_Value));

            // As with history, a null result keeps the previous list rather than clearing it.
            if (myKidsHistory != null)
            {
                lstTopAllowedSites =
                    myKidsHistory.Select(h => new WebSecurityDomainByCount
                    {
                        Domain = h.Domain,
                        Count = h.OccurrencesCount.ToString()
                    }).ToList();
            }
        }

        /// <summary>
        /// Same mapping as ShowTopAllowedSites, but against the blocked-sites query and
        /// lstTopBlockedSites.
        /// </summary>
        private void ShowTopBlockedSites()
        {
            var fpda = new FamilyProtectionDataAccess();

            List<DomainByCount> myKidsHistory = fpda.GetTopBlockedSites(_userToShow, Int32.Parse(lstDays_Value));

            // A null result leaves lstTopBlockedSites unchanged.
            if (myKidsHistory != null)
            {
                lstTopBlockedSites =
                    myKidsHistory.Select(h => new WebSecurityDomainByCount
                    {
                        Domain = h.Domain,
                        Count = h.OccurrencesCount.ToString()
                    }).ToList();
            }
        }

        /// <summary>
        /// Same row mapping as ShowHistory, restricted to allowed requests; the results go to
        /// lstAllowedSites.
        /// </summary>
        private void ShowAllowedSites()
        {
            var fpda = new FamilyProtectionDataAccess();

            List<HistoryItem> myKidsHistory = fpda.GetAllowedSitesHistory(_userToShow, Int32.Parse(lstDays_Value));

            // A null result keeps the previous allowed-sites rows.
            if (myKidsHistory != null)
            {
                lstAllowedSites =
                    myKidsHistory.Select(h => new WebSecurityHistoryItem
                    {
                        DomainDisplay = Utils.GetTruncatedPathString(h.Domain, 30),
                        CategoryDisplay = Utils.GetTruncatedPathString(h.GroupCategory, 20),
                        Action = h.Action,
                        Domain = h.Domain,
                        Category = h.GroupCategory,
                        Time = h.TimeDecimal,
                        TimePrefix = (h.TimeDescription.IndexOf(h.TimeDecimal.ToString()) == -1 ? h.TimeDescription : h.TimeDescription.Remove(h.TimeDescription.IndexOf(h.TimeDecimal.ToString()))),
                        TimePostfix = (h.TimeDescription.IndexOf(h.TimeDecimal.ToString()) == -1 ? String.Empty : h.TimeDescription.Remove(0, h.TimeDescription.IndexOf(h.TimeDecimal.ToString()) + h.TimeDecimal.ToString().Length)),
                        Reason = h.Reason,
                        IsAllowed = h.Allowed,
                        IsDenied = !h.Allowed
                    }).ToList();
            }
        }

        /// <summary>
        /// Same row mapping as ShowHistory, restricted to blocked requests; the results go to
        /// lstBlockedSites.
        /// </summary>
        private void ShowBlockedSites()
        {
            var fpda = new FamilyProtectionDataAccess();

            List<HistoryItem> myKidsHistory = fpda.GetBlockedSitesHistory(_userToShow, Int32.Parse(lstDays_Value));

            // A null result keeps the previous blocked-sites rows.
            if (myKidsHistory != null)
            {
                lstBlockedSites =
                    myKidsHistory.Select(h => new WebSecurityHistoryItem
                    {
                        DomainDisplay = Utils.GetTruncatedPathString(h.Domain, 30),
                        CategoryDisplay = Utils.GetTruncatedPathString(h.GroupCategory, 20),
                        Action = h.Action,
                        Domain = h.Domain,
                        Category = h.GroupCategory,
                        Time = h.TimeDecimal,
                        TimePrefix = (h.TimeDescription.IndexOf(h.TimeDecimal.ToString()) == -1 ? h.TimeDescription : h.TimeDescription.Remove(h.TimeDescription.IndexOf(h.TimeDecimal.ToString()))),
                        TimePostfix = (h.TimeDescription.IndexOf(h.TimeDecimal.ToString()) == -1 ? String.Empty : h.TimeDescription.Remove(0, h.TimeDescription.IndexOf(h.TimeDecimal.ToString()) + h.TimeDecimal.ToString().Length)),
                        Reason = h.Reason,
                        IsAllowed = h.Allowed,
                        IsDenied = !h.Allowed
                    }).ToList();
            }
        }

        /// <summary>
        /// Uses the same as-cast as PrepareToShow, so NVM must be a WebSecurityPageVM. It then
        /// shows the page's overview, passing true and null to Show.
        /// </summary>
        private void GoBack()
        {
            (ViewNavigation.MainWindow.vmWebSecurityPage.NVM as WebSecurityPageVM).vmOverview.Show(true, null);
        }
    }
}
