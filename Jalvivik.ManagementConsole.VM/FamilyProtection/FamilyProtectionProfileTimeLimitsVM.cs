/*
 * Edits one child user's weekly access schedule. Each weekday is stored as a 24-element boolean
 * array, and the page shows it as four periods per day. PrepareToShow takes the user ID from the
 * parent profile view model, loads the user and rule packets, and samples four slots of each day
 * into a FamilyProtectionProfileTimeLimitsModel. PrepareToSave expands the edited periods back
 * into 24-element arrays and passes the user and rule to a MyKidsManager. It writes both packets
 * back when the manager reports a change. The packets are cached between show and save and cleared
 * after every save.
 */
using System;
using System.Linq;
using Jalvivik.ManagementConsole.Net;

namespace Jalvivik.ManagementConsole.VM.FamilyProtection
{
    using System.Windows.Input;
    using Jalvivik.ObjectModule.MyKids;
    using Jalvivik.ManagementConsole.VM.Controls;

    /// <summary>
    /// Exposes three commands, each a RelayCommand around a private method, created once in the
    /// constructor and never replaced.
    /// </summary>
    public class FamilyProtectionProfileTimeLimitsVM : BaseVM
    {
        private readonly ICommand _btnApply_Click;
        public ICommand btnApply_Click { get { return _btnApply_Click; } }

        private readonly ICommand _btnCancel_Click;
        public ICommand btnCancel_Click { get { return _btnCancel_Click; } }

        private readonly ICommand _btnBack_Click;
        public ICommand btnBack_Click { get { return _btnBack_Click; } }

        /// <summary>
        /// User ID copied from the parent on each PrepareToShow; both load and save use it to find
        /// the user and rule.
        /// </summary>
        private int _userToEdit;
        /// <summary>
        /// Cached from PrepareToShow for use by PrepareToSave; null means it must be fetched again,
        /// which PrepareToSave does and then forces by clearing it.
        /// </summary>
        private myKidsUserCollectionPolicyPacket _usersPacket;
        private myKidsRulesCollectionPolicyPacket _rulesPacket;
        public FamilyProtectionProfileTimeLimitsVM(BaseVM parent) : base(parent, ViewMode.View)
        {
            _btnApply_Click = new RelayCommand(Apply);
            _btnCancel_Click = new RelayCommand(Cancel);
            _btnBack_Click = new RelayCommand(GoBack);
        }

        public override void PrepareToShow()
        {
            // The cast throws InvalidCastException unless Parent is a FamilyProtectionProfileVM,
            // and the ID read is whatever that parent's Show last stored.
            _userToEdit = ((FamilyProtectionProfileVM)Parent)._userToEdit;

            FamilyProtectionDataAccess da = new FamilyProtectionDataAccess();
            _usersPacket = da.GetUsers();
            if (_usersPacket == null)
                throw new Exception("FamilyProtectionDataAccess.usersPacket returned null");
            _rulesPacket = da.GetUserRules();
            if (_rulesPacket == null)
                throw new Exception("FamilyProtectionDataAccess.GetUserRules returned null");

            // First throws InvalidOperationException when no rule has this UserID, so a user
            // without a rule cannot open this page.
            MyKidsRule rule = _rulesPacket.GetRulesListCollection().First<MyKidsRule>(k => k.UserID == _userToEdit);
            // Each day keeps only four of its 24 flags: slot 6 for Morning, 12 for Afternoon, 18
            // for Evening and 21 for Night. Any slot that differs from its period's sample is
            // overwritten on the next save. For example, if MondayAccess[21] is true and
            // MondayAccess[22] is false, Night shows true, and saving writes true to Monday slots
            // 21–23 and Tuesday slots 0–5.
            Model = new FamilyProtectionProfileTimeLimitsModel
            {
                Monday = new DayAccess
                {
                    Morning =   rule.TimeLimits.MondayAccess[6],
                    Afternoon = rule.TimeLimits.MondayAccess[12],
                    Evening =   rule.TimeLimits.MondayAccess[18],
                    Night =     rule.TimeLimits.MondayAccess[21]
                },
                Tuesday = new DayAccess
                {
                    Morning =   rule.TimeLimits.TuesdayAccess[6],
                    Afternoon = rule.TimeLimits.TuesdayAccess[12],
                    Evening =   rule.TimeLimits.TuesdayAccess[18],
                    Night =     rule.TimeLimits.TuesdayAccess[21]
                },
                Wednesday = new DayAccess
                {
                    Morning =   rule.TimeLimits.WednesdayAccess[6],
                    Afternoon = rule.TimeLimits.WednesdayAccess[12],
                    Evening =   rule.TimeLimits.WednesdayAccess[18],
                    Night =     rule.TimeLimits.WednesdayAccess[21]
                },
                Thursday = new DayAccess
                {
                    Morning =   rule.TimeLimits.ThursdayAccess[6],
                    Afternoon = rule.TimeLimits.ThursdayAccess[12],
                    Evening =   rule.TimeLimits.ThursdayAccess[18],
                    Night =     rule.TimeLimits.ThursdayAccess[21]
                },
                Friday = new DayAccess
                {
                    Morning =   rule.TimeLimits.FridayAccess[6],
                    Afternoon = rule.TimeLimits.FridayAccess[12],
                    Evening =   rule.TimeLimits.FridayAccess[18],
                    Night =     rule.TimeLimits.FridayAccess[21]
                },
                Saturday = new DayAccess
                {
                    Morning =   rule.TimeLimits.SaturdayAccess[6],
                    Afternoon = rule.TimeLimits.SaturdayAccess[12],
                    Evening =   rule.TimeLimits.SaturdayAccess[18],
                    Night =     rule.TimeLimits.SaturdayAccess[21]
                },
                Sunday = new DayAccess
                {
                    Morning =   rule.TimeLimits.SundayAccess[6],
                    Afternoon = rule.TimeLimits.SundayAccess[12],
                    Evening =   rule.TimeLimits.SundayAccess[18],
                    Night =     rule.TimeLimits.SundayAccess[21]
                }
            };
        }
        /// <summary>
        /// Apply and Cancel only delegate to the Save and Refresh routines inherited from BaseVM.
        /// </summary>
        private void Apply()
        {
            this.Save();
        }
        private void Cancel()
        {
            this.Refresh();
        }
        public override void PrepareToSave()
        {
            // Relies on Model still holding the instance built by PrepareToShow; any other type
            // makes model null here.
            FamilyProtectionProfileTimeLimitsModel model = Model as FamilyProtectionProfileTimeLimitsModel;

            FamilyProtectionDataAccess da = new FamilyProtectionDataAccess();
            // The packets are null here after an earlier save cleared them or if PrepareToShow
            // never ran, so they are refetched with the same null checks.
            if (_usersPacket == null)
            {
                _usersPacket = da.GetUsers();
                if (_usersPacket == null)
                    throw new Exception("FamilyProtectionDataAccess.usersPacket returned null");
            }
            if (_rulesPacket == null)
            {
                _rulesPacket = da.GetUserRules();
                if (_rulesPacket == null)
                    throw new Exception("FamilyProtectionDataAccess.GetUserRules returned null");
            }

            // Defaults are fetched on every save and used only to build the manager.
            myKidsCategoriesMapPacket defaults = da.GetDefaults();

            MyKidsManager mgr = new MyKidsManager(_usersPacket, _rulesPacket, defaults);
            // First throws if either the user or the rule for _userToEdit is missing from its
            // packet.
            MyKidsUserInfo user = _usersPacket.GetKidsListCollection().First<MyKidsUserInfo>(k => k.UserID == _userToEdit);
            MyKidsRule rule = _rulesPacket.GetRulesListCollection().First<MyKidsRule>(r => r.UserID == _userToEdit);

            // Each day's array is rebuilt from the model. Slots 0–5 take the previous day's Night,
            // 6–11 Morning, 12–17 Afternoon, 18–20 Evening and 21–23 that day's Night. Monday
            // wraps back to Sunday.Night, so one Night setting covers slot 21 of its day through
            // slot 5 of the next.
            rule.TimeLimits.MondayAccess = new bool[]
		    {
                model.Sunday.Night, model.Sunday.Night, model.Sunday.Night, model.Sunday.Night, model.Sunday.Night, model.Sunday.Night,
                model.Monday.Morning, model.Monday.Morning, model.Monday.Morning, model.Monday.Morning, model.Monday.Morning, model.Monday.Morning,
                model.Monday.Afternoon, model.Monday.Afternoon, model.Monday.Afternoon, model.Monday.Afternoon, model.Monday.Afternoon, model.Monday.Afternoon,
                model.Monday.Evening, model.Monday.Evening, model.Monday.Evening,
                model.Monday.Night, model.Monday.Night, model.Monday.Night
            };
            rule.TimeLimits.TuesdayAccess = new bool[]
		    {
                model.Monday.Night, model.Monday.Night, model.Monday.Night, model.Monday.Night, model.Monday.Night, model.Monday.Night,
                model.Tuesday.Morning, model.Tuesday.Morning, model.Tuesday.Morning, model.Tuesday.Morning, model.Tuesday.Morning, model.Tuesday.Morning,
                model.Tuesday.Afternoon, model.Tuesday.Afternoon, model.Tuesday.Afternoon, model.Tuesday.Afternoon, model.Tuesday.Afternoon, model.Tuesday.Afternoon,
                model.Tuesday.Evening, model.Tuesday.Evening, model.Tuesday.Evening,
                model.Tuesday.Night, model.Tuesday.Night, model.Tuesday.Night
            };
            rule.TimeLimits.WednesdayAccess = new bool[]
		    {
                model.Tuesday.Night, model.Tuesday.Night, model.Tuesday.Night, model.Tuesday.Night, model.Tuesday.Night, model.Tuesday.Night,
                model.Wednesday.Morning, model.Wednesday.Morning, model.Wednesday.Morning, model.Wednesday.Morning, model.Wednesday.Morning, model.Wednesday.Morning,
                model.Wednesday.Afternoon, model.Wednesday.Afternoon, model.Wednesday.Afternoon, model.Wednesday.Afternoon, model.Wednesday.Afternoon, model.Wednesday.Afternoon,
                model.Wednesday.Evening, model.Wednesday.Evening, model.Wednesday.Evening,
                model.Wednesday.Night, model.Wednesday.Night, model.Wednesday.Night
            };
            rule.TimeLimits.ThursdayAccess = new bool[]
		    {
                model.Wednesday.Night, model.Wednesday.Night, model.Wednesday.Night, model.Wednesday.Night, model.Wednesday.Night, model.Wednesday.Night,
                model.Thursday.Morning, model.Thursday.Morning, model.Thursday.Morning, model.Thursday.Morning, model.Thursday.Morning, model.Thursday.Morning,
                model.Thursday.Afternoon, model.Thursday.Afternoon, model.Thursday.Afternoon, model.Thursday.Afternoon, model.Thursday.Afternoon, model.Thursday.Afternoon,
                model.Thursday.Evening, model.Thursday.Evening, model.Thursday.Evening,
                model.Thursday.Night, model.Thursday.Night, model.Thursday.Night
            };
            rule.TimeLimits.FridayAccess = new bool[]
		    {
                model.Thursday.Night, model.Thursday.Night, model.Thursday.Night, model.Thursday.Night, model.Thursday.Night, model.Thursday.Night,
                model.Friday.Morning, model.Friday.Morning, model.Friday.Morning, model.Friday.Morning, model.Friday.Morning, model.Friday.Morning,
                model.Friday.Afternoon, model.Friday.Afternoon, model.Friday.Afternoon, model.Friday.Afternoon, model.Friday.Afternoon, model.Friday.Afternoon,
                model.Friday.Evening, model.Friday.Evening, model.Friday.Evening,
                model.Friday.Night, model.Friday.Night, model.Friday.Night
            };
            rule.TimeLimits.SaturdayAccess = new bool[]
		    {
                model.Friday.Night, model.Friday.Night, model.Friday.Night, model.Friday.Night, model.Friday.Night, model.Friday.Night,
                model.Saturday.Morning, model.Saturday.Morning, model.Saturday.Morning, model.Saturday.Morning, model.Saturday.Morning, model.Saturday.Morning,
                model.Saturday.Afternoon, model.Saturday.Afternoon, model.Saturday.Afternoon, model.Saturday.Afternoon, model.Saturday.Afternoon, model.Saturday.Afternoon,
                model.Saturday.Evening, model.Saturday.Evening, model.Saturday.Evening,
                model.Saturday.Night, model.Saturday.Night, model.Saturday.Night
            };
            // Sunday's early slots come from Saturday.Night, while Sunday.Night also fills
            // MondayAccess slots 0–5 above, closing the weekly loop.
            rule.TimeLimits.SundayAccess = new bool[]
		    {
                model.Saturday.Night, model.Saturday.Night, model.Saturday.Night, model.Saturday.Night, model.Saturday.Night, model.Saturday.Night,
                model.Sunday.Morning, model.Sunday.Morning, model.Sunday.Morning, model.Sunday.Morning, model.Sunday.Morning, model.Sunday.Morning,
                model.Sunday.Afternoon, model.Sunday.Afternoon, model.Sunday.Afternoon, model.Sunday.Afternoon, model.Sunday.Afternoon, model.Sunday.Afternoon,
                model.Sunday.Evening, model.Sunday.Evening, model.Sunday.Evening,
                model.Sunday.Night, model.Sunday.Night, model.Sunday.Night
            };

            // Packets are sent back to storage only when UpdateUser returns true.
            if (mgr.UpdateUser(user, rule))
                da.SetUsers(_usersPacket, _rulesPacket);
            // Purge and the clearing of both caches run whether or not anything was written, so a
            // later save without a new show fetches fresh packets.
            mgr.Purge();
            _usersPacket = null;
            _rulesPacket = null;
        }
        /// <summary>
        /// Goes through the global main-window navigation to the family protection page's overview.
        /// The call throws if that page's NVM is not a FamilyProtectionPageVM, because the cast
        /// then yields null.
        /// </summary>
        private void GoBack()
        {
            ((ViewNavigation.MainWindow.vmFamilyProtectionPage.NVM as FamilyProtectionPageVM)).vmOverview.Show(true, null);
        }
    }
}
