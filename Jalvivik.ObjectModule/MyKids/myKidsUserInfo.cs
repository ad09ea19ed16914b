/*
 * Describes one MyKids user profile and the constants for the shared all-profiles entry. The
 * constructor sets UserID and Age to -1 as sentinels. MyKidsManager.CreateUser replaces them with
 * a new ID and with the result of GetAgeFromCategory.
 */
using System;
using System.DirectoryServices.AccountManagement;
using Jalvivik.Common;
using Jalvivik.ObjectModule.Common;

namespace Jalvivik.ObjectModule.MyKids
{
    public class MyKidsUserInfo
    {
        public const string MYKIDS_ALLUSERS_ID = "*";
        public const string MYKIDS_ALLUSERS_DISPLAYNAME = "All Profiles";
        public const string WEBSECURITY_ALLUSERS_IMAGENAME = "Any";
        public const string MYKIDS_DEFAULT_AVATARURL = "http://downloads.example/consumer/assets/avatar-default.png";

        public int UserID;
        public string Name;
        public string Password;
        public bool IsDomainAccount;
        public bool IsWindowsUser;
        public string WindowsUsername;
        public eMyKidsUserType Type;        // non editable, read only
        public eMyKidsUserCategory Category;// non editable, read only
        public int Age;                     // non editable, read only
        public string UserImage;                // non editable, read only
        public string Version;
        /// <summary>
        /// Recognises the all-profiles entry by a WindowsUsername equal to "*", whereas the
        /// dashboard report checks the SID instead.
        /// </summary>
        public bool IsAllProfilesAccount { get { return WindowsUsername == MYKIDS_ALLUSERS_ID; } }
        public int LastQuickReportGenerationTime;
        public int LastFullReportGenerationTime;

        public MyKidsUserInfo()
        {
            UserID = -1;
            Name = string.Empty;
            Password = string.Empty;
            IsDomainAccount = false;
            WindowsUsername = string.Empty;
            IsWindowsUser = false;

            Type = eMyKidsUserType.eMyKidsUserType_Other;
            Category = eMyKidsUserCategory.eMyKidsUserCategory_Unkown;
            Age = -1;
            UserImage = string.Empty;
            Version = string.Empty;
            LastQuickReportGenerationTime = 0;
            LastFullReportGenerationTime = 0;
        }

        /// <summary>
        /// Kid maps to 8, Teen to 15 and Adult to 21; any other category, including Unkown, also
        /// gives 8.
        /// </summary>
        public int GetAgeFromCategory()
        {
            if(Category == eMyKidsUserCategory.eMyKidsUserCategory_Kid)
                return 8;
            if (Category == eMyKidsUserCategory.eMyKidsUserCategory_Kid)
                return 8;            
            if (Category == eMyKidsUserCategory.eMyKidsUserCategory_Teen)
                return 15;
            if (Category == eMyKidsUserCategory.eMyKidsUserCategory_Adult)
                return 21;            
            return 8;
        }

        /// <summary>
        /// Compares case-insensitively by lowering both strings, so "Abc" matches "aBC". A null
        /// argument throws.
        /// </summary>
        public bool IsPasswordsMatch(string sPassword)
        {
            return sPassword.ToLower() == Password.ToLower() ? true : false;
        }

    }
}
