/*
 * Numeric tags for suite editions and builds. Every member has an explicit value, so stored
 * numbers stay fixed when names are added.
 */
using System.ServiceModel;

namespace Jalvivik.Common
{
    public enum SuiteTypeTag
    {
        /// <summary>
        /// Zero is the default of an unset SuiteTypeTag, so an uninitialised value reads as
        /// Invalid.
        /// </summary>
        Invalid = 0,
        AntiVirus = 1,
        ISS = 2,
        Premium = 3,
        Unlimited = 4,
        Ultimate = 5,
        PremiumNoTuneup = 6,
        ISP = 7,
        TuneupSA = 8,
        BackupSA = 9,
        // Editions and builds that callers name and that have no tag above.
        AvMw64 = 10,
        Basic = 11,
        DEMO = 12,
        Essential = 13,
        FULLVERSION = 14,
        InternetSecurity_SA = 15,
        MacSpecific = 16,
        Malware = 17,
        MaxSecurity = 18,
        NapoleonAppsWindows = 19,
        ONLINESCAN = 20,
        OnlineBackup = 21,
        Premium_SA = 22,
        Tm = 23,
        TotalPremium = 24,
        TotalPro = 25,
        Tp = 26,
        TpDlp = 27,
        UpRiseRTPlusTune = 28,
        UpRiseTDPcAccelRT = 29,
        WARP = 30,
        ZenleRenEssential = 31,
        ZenleRenInternetSecurity = 32,
        ZenleRenOne = 33,
        ZenleRenPCEssential = 34,
        ZenleRenPremium = 35,
        ZenleRenTotalProtection = 36
    }
}
