/*
 * Serializable rule model for one user, made of time windows, site filters and application filters
 * and tied to the user by UserID. The MyKidsRule constructor allocates all three parts.
 * CreateDefaultRule's nested initializer and CreateUser's clone-and-rebind step both depend on
 * those parts existing.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using Jalvivik.Common;
using Jalvivik.ObjectModule.Common;
using Jalvivik.ObjectModule.WebFiltering;

namespace Jalvivik.ObjectModule.MyKids
{
    [Serializable]
    public class MyKidsRule
    {
        public int UserID;
        public MyKidsRules_TimeLimits TimeLimits;
        public MyKidsRules_SiteFilters SiteFilters;
        public MyKidsRules_AppFilters AppFilters;
        
        public string Version;

        public MyKidsRule()
        {
            SiteFilters = new MyKidsRules_SiteFilters();
            TimeLimits = new MyKidsRules_TimeLimits();
            AppFilters = new MyKidsRules_AppFilters();
        }

        /// <summary>
        /// Returns the copy produced by OMCommon.Clone; CreateUser then sets UserID on that copy.
        /// </summary>
        public MyKidsRule Clone()
        {
            return OMCommon.Clone<MyKidsRule>(this);
        }
    }

    [Serializable]
    public class MyKidsRules_TimeLimits
    {
        public int WeeklyAllowedTime; //minmutes

		public bool UseAdvancedSettings;
		public bool MorningAccess;      // 6 - 12
		public bool AfternoonAccess;    // 12 - 6
		public bool EveningAccess;      // 6 - 8
		public bool NightAccess;        // 8-12

		/// <summary>
		/// Each day array holds 24 entries, one per hour slot.
		/// </summary>
		public bool[] MondayAccess;     // 00 - 24
		public bool[] TuesdayAccess;    // 00 - 24
		public bool[] WednesdayAccess;  // 00 - 24
		public bool[] ThursdayAccess;   // 00 - 24
		public bool[] FridayAccess;     // 00 - 24
		public bool[] SaturdayAccess;   // 00 - 24
		public bool[] SundayAccess;     // 00 - 24

        public MyKidsRules_TimeLimits() { CreateDefaultTimeAccess(); }
        
        /// <summary>
        /// Resets every day to 24 true entries, so a new rule allows every hour. It does not touch
        /// the part-of-day flags or WeeklyAllowedTime.
        /// </summary>
        public void CreateDefaultTimeAccess()
        {
            MondayAccess    = Enumerable.Repeat(true, 24).ToArray();
            TuesdayAccess   = Enumerable.Repeat(true, 24).ToArray();
            WednesdayAccess = Enumerable.Repeat(true, 24).ToArray();
            ThursdayAccess  = Enumerable.Repeat(true, 24).ToArray();
            FridayAccess    = Enumerable.Repeat(true, 24).ToArray();
            SaturdayAccess  = Enumerable.Repeat(true, 24).ToArray();
            SundayAccess    = Enumerable.Repeat(true, 24).ToArray();
        }
    }

    [Serializable]
    public class MyKidsRules_SiteFilters
    {
        public eMyKidsFilterType FilterType;
        public string FilterCategoriesMask;
        public bool BlockAllSites;          //true - ignore category and block all

        /// <summary>
        /// Keys are site names, each mapped to an int.
        /// </summary>
        public Dictionary<string, int> CustomSitesBlocked;  //i.e. ibnlive.in.com:1000 - permanent block all googleads.g.doubleclick.net, etc.
        public Dictionary<string, int> CustomSitesAllowed;  //i.e. www.mykids.com:1000 - permanent allow for this user unless through general ignore category                
       
        /// <summary>
        /// CreateDefaultRule fills this with a copy of the default categories and also stores the
        /// same list as JSON in FilterCategoriesMask.
        /// </summary>
        public List<URLCategoryGroupItem>   CategoriesGroups;

        public MyKidsRules_SiteFilters()
        {
            CustomSitesAllowed  = new Dictionary<string, int>();
            CustomSitesBlocked  = new Dictionary<string, int>();
            FilterType          = eMyKidsFilterType.eMyKidsFilterType_None;
            FilterCategoriesMask = "";
            BlockAllSites       = false;
            CategoriesGroups    = new List<URLCategoryGroupItem>();
        }
    }

    [Serializable]
    public class MyKidsRules_AppFilters
    {
        public Dictionary<eMyKidsAppFilters, eMyKidsFilterAction> ApplicationActions;
        
        public List<string> BlockKeywords;

        //Eamil
        public bool BlockAllContacts;
        public List<string> BlockedContacts;
        public List<string> AllowedContacts;

        //Chat text conversations size
        public bool LimitIndividualConversationLength;
        public int ConversationIndividualLimit;
        public bool LimitTotalConvesationLength;
        public int ConversationTotalLimit;

        /// <summary>
        /// ApplicationActions, BlockKeywords, BlockedContacts and AllowedContacts are left null
        /// here and must be allocated before use.
        /// </summary>
        public MyKidsRules_AppFilters()
        {
            BlockAllContacts = false;            
            LimitIndividualConversationLength = false;
            ConversationIndividualLimit = 0;
            LimitTotalConvesationLength = false;
            ConversationTotalLimit = 0;
        }
    }
}
