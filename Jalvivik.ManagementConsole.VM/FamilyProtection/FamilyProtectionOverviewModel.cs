using System.Collections.ObjectModel;

namespace Jalvivik.ManagementConsole.VM.FamilyProtection
{
    /// <summary>
    /// The overview's profile grid (one page of profiles, padded with empty slots), its pager and
    /// the password typed to sign in again.
    /// </summary>
    public class FamilyProtectionOverviewModel : BaseModel
    {
        private ObservableCollection<FamilyProtectionProfileModel> _lstProfiles;
        /// <summary>
        /// The report count divided by the page size, rounded up, so it is 0 when there are no
        /// reports.
        /// </summary>
        private int _pagerKids_TotalPages;
        private bool _pnlPager_visible;
        private string _txtPassword_Value;

        public ObservableCollection<FamilyProtectionProfileModel> lstProfiles { get => _lstProfiles; set => SetValue(ref _lstProfiles, value); }
        public int pagerKids_TotalPages { get => _pagerKids_TotalPages; set => SetValue(ref _pagerKids_TotalPages, value); }
        /// <summary>
        /// True only when there is more than one page. A new model starts with it false.
        /// </summary>
        public bool pnlPager_visible { get => _pnlPager_visible; set => SetValue(ref _pnlPager_visible, value); }
        public string txtPassword_Value { get => _txtPassword_Value; set => SetValue(ref _txtPassword_Value, value); }
    }
}
