namespace Jalvivik.ObjectModule.MyKids
{
    /// <summary>
    /// Encapsulate the enum for mykids report types
    /// </summary>
    public enum MyKidsReportType
    {
        /// <summary>
        /// Explicit values allow these to be stored or sent as integers independent of member
        /// order.
        /// </summary>
        DomainByCount = 0,
        CategoriesBreakdown = 1,
        DeniedDomainsByCount = 2,
        AllowedDomainByCount = 3,
        BlockedDomains = 4,
        AllowedDomains = 5,
        History = 6,
        /// <summary>
        /// This member has no explicit value, so it takes 7, one after History.
        /// </summary>
        UserLastVisitedSchedualDeny
    }

    /// <summary>
    /// Encapsulate the MyKids cloud defaults for each report type. These represent the maximum responses that can be retrieved for the following report types:
    /// DomainByCount
    /// CategoriesBreakdown
    /// DeniedDomainsByCount
    /// AllowedDomainByCount
    /// BlockedDomains
    /// AllowedDomains
    /// History
    /// </summary>
    public static class MyKidsCloudTopXDefaults
    {
        /// <summary>
        /// The cloud limits match MyKidsTopXDefaults for the first four reports but cap the list
        /// reports at 20 instead of 500.
        /// </summary>
        public const int CategoriesBreakdown = 10;
        /// <summary>
        /// A zero here is a value the code gives without saying what it means to the consumer.
        /// </summary>
        public const int DomainByCount = 0;
        public const int AllowedDomainByCount = 15;
        public const int DeniedDomainsByCount = 15;
        public const int AllowedDomains = 20;
        public const int BlockedDomains = 20;
        public const int History = 20;
    }

    /// <summary>
    /// Encapsulate the MyKids defaults for each report type. These represent the maximum responses that can be retrieved for the following report types:
    /// DomainByCount
    /// CategoriesBreakdown
    /// DeniedDomainsByCount
    /// AllowedDomainByCount
    /// BlockedDomains
    /// AllowedDomains
    /// History
    /// </summary>
    public static class MyKidsTopXDefaults
    {
        /// <summary>
        /// These four equal the cloud constants of the same names; changing one here without the
        /// other breaks that match.
        /// </summary>
        public const int CategoriesBreakdown = 10;
        public const int DomainByCount = 0;
        public const int AllowedDomainByCount = 15;
        public const int DeniedDomainsByCount = 15;

        /// <summary>
        /// Local list reports allow 500 entries, 25 times the cloud default of 20.
        /// </summary>
        public const int AllowedDomains = 500;
        public const int BlockedDomains = 500;
        public const int History = 500;
    }

    /// <summary>
    /// Values are single bits (1, 2, 4) rather than a sequence, so they can be tested with a
    /// bitwise AND.
    /// </summary>
    public enum eMyKidsAccessStatus
    {
        /// <summary>
        /// Unknown is 1, not 0, so a default-initialized field of this type (0) matches none of the
        /// named statuses.
        /// </summary>
        eMyKidsAccessStatus_Unknown = 0x00000001 /** Unknown site status*/,
        eMyKidsAccessStatus_Allowed = 0x00000002 /** The site was allowed*/,
        eMyKidsAccessStatus_Blocked = 0x00000004 /** The site was blocked*/
        
    }

    /// <summary>
    /// Define the enumeration for the application filters.
    /// </summary>
    public enum eMyKidsAppFilters
    {
        /// <summary>
        /// The numbers are not contiguous (8, 10 and 11 are absent), so code must not index arrays
        /// by these values.
        /// </summary>
        eMyKidsApplicationFilters_YahooMsgnr     =  1/**< Yahoo Messenger */,
        eMyKidsApplicationFilters_MSLiveMsgnr    =  2/**< MSN Messenger*/,
        eMyKidsApplicationFilters_GTalk          =  3/**< GTalk Messenger*/,
        eMyKidsApplicationFilters_ICQAOL         =  4/**< ICQ-AOL Messenger*/,
        eMyKidsApplicationFilters_BitTorrent     =  5/**< Bit-Torrent traffic*/,
        eMyKidsApplicationFilters_eDonkey        =  6/**< eDonkey traffic*/,
        eMyKidsApplicationFilters_IRC            =  7/**< IRC traffic*/,
        eMyKidsApplicationFilters_Jabber         =  9/**< Jabber Messenger*/,
        eMyKidsApplicationFilters_Ares           =  12/**< Ares P2P*/,
        eMyKidsApplicationFilters_Gnutella       =  13/**< Gnutella services*/,
        eMyKidsApplicationFilters_DirectConnect  =  14/**< DirectConnect services*/,
        eMyKidsApplicationFilters_Imesh          =  15/**< IMesh services*/,
        eMyKidsApplicationFilters_FaceBook       =  16/**< Facebook Messenger*/
    }

    /// <summary>
    /// Defined the email report sent file format.
    /// </summary>
    public enum eMyKidsEmailReportsFormat
    {
        /// <summary>
        /// Unknown is -1, so a default-initialized field of this type reads as PlainText (0), not
        /// Unknown.
        /// </summary>
        eMyKidsEmailReportsFormat_Unknown = -1 /**< Unknown file format */,
        eMyKidsEmailReportsFormat_PlainText = 0/**< Plain text file */,
        eMyKidsEmailReportsFormat_ZIP = 1 /**< The reports are sent inside a  zip file*/
    }
    public enum eMyKidsEmailReportsInterval
    {
        /// <summary>
        /// Daily and Weekly take 0 and 1 implicitly after -1, and Monthly is pinned to 2, which
        /// matches the implicit value anyway.
        /// </summary>
        eMyKidsSendInterval_Unknown = -1,
        eMyKidsSendInterval_Daily,
        eMyKidsSendInterval_Weekly,
        eMyKidsSendInterval_Monthly = 2
    }

    /// <summary>
    /// Allow is 0, so a default-initialized field allows; Block and Filter take 1 and 2 implicitly.
    /// </summary>
    public enum eMyKidsFilterAction
    {
        eMyKidsFilterAction_Allow = 0,
        eMyKidsFilterAction_Block,
        eMyKidsFilterAction_Filter
    }

    /// <summary>
    /// None is 0 and All and Custom take 1 and 2 implicitly, so reordering them changes stored
    /// values.
    /// </summary>
    public enum eMyKidsFilterType
    {
        eMyKidsFilterType_None=0,
        eMyKidsFilterType_All,
        eMyKidsFilterType_Custom
    }

    /// <summary>
    /// Define override type.
    /// </summary>
    public enum eMyKidsOverrideType
    {
        /// <summary>
        /// Unknown is -1, so a default-initialized field of this type is URL (0), not Unknown.
        /// </summary>
        eMyKidsOverrideType_Unknown = -1 /**< Unknwon type*/,
        eMyKidsOverrideType_URL = 0 /**< The override was issued on url */,
        eMyKidsOverrideType_Domain =1 /**< the override was issued on domain */
    }

    /// <summary>
    /// Values run in order from Safe (0) to AttemptToBypass (15). IsBlockReason compares raw
    /// integers against them, so reordering changes which stored reasons count as blocks.
    /// </summary>
    public enum eMyKidsReason
    {
        eMyKidsReason_Safe=0,
        eMyKidsReason_InternalError,
        eMyKidsReason_UserNotFound,
        eMyKidsReason_UserRulesNotFound,
        eMyKidsReason_ScanDisabled,
        eMyKidsReason_ParentSignedIn,
        eMyKidsReason_Excluded,
        eMyKidsReason_Category,  
        eMyKidsReason_UserListAllowed,  
        eMyKidsReason_UserListDenied,
        eMyKidsReason_BlockAll,
        eMyKidsReason_NoInternetTime,
        eMyKidsReason_InternetTimeExceeded,
        eMyKidsReason_AppNotAllowed,
        eMyKidsReason_NoInternetMissingFile,
        eMyKidsReason_AttemptToBypass
    }

    /// <summary>
    /// Encapsulate the MyKids user category; Which is based on user age.
    /// </summary>
    public enum eMyKidsUserCategory
    {
        /// <summary>
        /// MYKIDS_OVERALL and MYKIDS_USER_MEMBER take 4 and 5 implicitly after Adult (3).
        /// </summary>
        eMyKidsUserCategory_Unkown  = 0,
        eMyKidsUserCategory_Kid     = 1,
        eMyKidsUserCategory_Teen    = 2,
        eMyKidsUserCategory_Adult   = 3,
        MYKIDS_OVERALL,
        MYKIDS_USER_MEMBER
    }

    /// <summary>
    /// Encapsulate the MyKids user type, should be used when changing the IsParent value for the user
    /// </summary>
    public enum eMyKidsUserType
    {
        /// <summary>
        /// Only the value 2 is named; values the code does not name pass through as plain integers.
        /// </summary>
        eMyKidsUserType_Other = 2,
        /// <summary>
        /// MYKIDS_GROUP takes 3 implicitly, one after Other.
        /// </summary>
        MYKIDS_GROUP
    }

    /// <summary>
    /// Define the list of all categories
    /// </summary>
    public enum eSiteFilterCategories
    {
        /// <summary>
        /// Each category is one bit, so a set of categories fits in one 32-bit mask; for example,
        /// Adult | Gambling is 0x0000000C.
        /// </summary>
        eSiteCategory_NotScanned            =      0x00000001/**< Category: not scanned*/,
        eSiteCategory_None                  =      0x00000002/**< Category: none*/,
        eSiteCategory_Adult                 =      0x00000004/**< Category: Adult*/,
        eSiteCategory_Gambling              =      0x00000008/**< Category: Gambling*/,
        eSiteCategory_Sports                =      0x00000010/**< Category: Sports*/,
        eSiteCategory_Violence              =      0x00000020/**< Category: Violence*/,
        eSiteCategory_WebMail               =      0x00000040/**< Category: Web email*/,
        eSiteCategory_Weapons               =      0x00000080/**< Category: Weapons*/,
        eSiteCategory_Drugs                 =      0x00000100/**< Category: Drugs*/,
        eSiteCategory_Dating                =      0x00000200/**< Category: Dating*/,
        eSiteCategory_Chat                  =      0x00000400/**< Category: Chat*/,
        eSiteCategory_SocialNetworking      =      0x00000800/**< Category: Social network*/,
        eSiteCategory_Blogs                 =      0x00001000/**< Category: Blogs*/,
        eSiteCategory_Shopping              =      0x00002000/**< Category: Shopping*/,
        eSiteCategory_Hate                  =      0x00004000/**< Category: Hate*/,
        eSiteCategory_Forums                =      0x00008000/**< Category: Forums*/,
        eSiteCategory_AlcoholAndTobacco     =      0x00010000/**< Category: Alcohol/tobacco*/,
        eSiteCategory_OnlineGaming          =      0x00020000/**< Category: Online gaming*/,
        eSiteCategory_IllegalActivities     =      0x00040000/**< Category: Illegal activities*/,
        /// <summary>
        /// Malicious uses bit 19; a new category would take 0x00100000.
        /// </summary>
        eSiteCategory_Malicious             =      0x00080000/**< Category: Malicious*/
    }
}
