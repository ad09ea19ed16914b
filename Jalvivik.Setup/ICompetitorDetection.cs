/*
 * Declares how competitor products are walked one at a time (find first, find next, recheck the
 * current one), how the current one is removed, with an out flag for an alternative action, and a
 * product id set whose masks combine by bitwise OR.
 */
namespace Jalvivik.Setup
{
    public interface ICompetitorDetection
    {
        bool CompetitorFindFirst(string pszCompetitorName, int uiSizeCompetitorName, string pszCompetitorUninstall, int uiSizeCompetitorUninstall, PRODID_LIST dwProdMask, bool pbIsRebootRequired, bool pbIsWarnOnly);

        bool CompetitorFindNext(string pszCompetitorName, int uiSizeCompetitorName, string pszCompetitorUninstall, int uiSizeCompetitorUninstall, PRODID_LIST dwProdMask, bool pbIsRebootRequired, bool pbIsWarnOnly);

        bool CompetitorFindCurrent();

        void UninstallCurrentCompetitor(out bool bAletrnativeActionSucceeded);

        bool WSCSubmitData(string wszMessage, string wszEmailAddress);
    }

    public enum PRODID_LIST
    {
        /// <summary>
        /// Only None (0) and All (1) are not product bits; each later value is one distinct bit.
        /// </summary>
        eProductNone = 0,
        eProductAll = 1,
        eISS = 2,
        eAV = 4,
        eFW = 8,
        eASpy = 16,
        eASpam = 32,
        ePC = 64,
        eDNA = 128,
        eAPH = 256,
        eZA = 512,
        eYTB = 1024,
        eAM = 2048,
        eMyFiles = 4096,
        eMyInternet = 8192,
        eMyComputer = 0x4000,
        eMyKids = 0x8000,
        ePT = 65536,
        eHIPS2 = 0x40000
    }
}
