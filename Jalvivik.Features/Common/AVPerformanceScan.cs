/*
 * Builds the lists of files and folders that the performance scan works on. A base list holds
 * known Adobe Acrobat, Office, browser and Windows app locations. A wider list adds Windows system
 * items, unsigned startup apps and the paths read from Run/RunOnce, App Paths and service
 * image-path entries. GetAssestsSnapshot returns true with all three out values set, or logs and
 * returns false when any step outside the inner try blocks throws.
 */
using Jalvivik.Common;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Packets.AVPackets;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
namespace Jalvivik.Features.Common
{
    public class AVPerformanceScan
    {
        public static bool GetAssestsSnapshot(out List<string> avcAssests, out List<string> assests, out List<AppLocation.RegsitryItem> regItems)
        {
            // Out values start as null, so a failure before they are assigned leaves nulls, while
            // a later failure leaves whatever was already assigned.
            avcAssests = assests = null;
            regItems = null;
            try
            {
                // Entries here may be null or empty, and the list keeps its order; unlike assests,
                // it is never filtered.
                avcAssests = new List<string>()
                {
                    AppLocation.AdobeAcrobatPath(),
                    AppLocation.OfficeApplicationPaths("Word.Application"),
                    AppLocation.OfficeApplicationPaths("Excel.Application"),
                    AppLocation.OfficeApplicationPaths("PowerPoint.Show"),
                    AppLocation.OfficeApplicationPaths("Outlook.Application"),
                    AppLocation.OfficeApplicationPaths("OneNote.Application"),
                    AppLocation.MSEdgePath(),
                    AppLocation.MSEdgeChromiumPath(),
                    AppLocation.MSEdgeWebViewPath(),
                    AppLocation.ChromePath(),
                    AppLocation.IExplorerPath(),
                    AppLocation.FireFoxPath(),
                    AppLocation.OperaPath(),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "SystemApps"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WindowsApps"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsApps")
                };

                // A separate copy, so the additions and removals below leave avcAssests unchanged.
                assests = new List<string>(avcAssests);

                //  trustedinstaller  - windows process installer - startup+already running
                try
                {
                    // Each of these two paths has its own try, so a failure building one is
                    // ignored and the snapshot goes on.
                    assests.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "servicing\\TrustedInstaller.exe"));
                }
                catch(Exception)
                { }
                
                //  searchfilterhost.exe used by backup - already
                try
                {
                   assests.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "searchfilterhost.exe"));
                }
                catch (Exception)
                { }

                // The Windows folder itself is added, so the check below holds and the two
                // subfolders under it are dropped from assests only; avcAssests still lists them.
                assests.Add(Environment.GetFolderPath(Environment.SpecialFolder.Windows));

                //  cannot scan subfolders which are excluded.
                if (assests.Contains(Environment.GetFolderPath(Environment.SpecialFolder.Windows)))
                {
                    assests.Remove(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "SystemApps"));
                    assests.Remove(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsApps"));
                }

                foreach (var i in AppLocation.GetStartupApps())
                {
                    //  Skip signed binraies from scanning as they are 3rd party and not controlled by us and new access testing limit to
                    //  signed binaries will reverse the access which will cause errors in functionality.
                    if (!CommonHelper.IsSigned(i, true))
                    {
                        // Only unsigned startup binaries are added; each signed one is logged and
                        // skipped.
                        assests.Add(i);
                    }
                    else
                    {
                        Logger.Instance.Warn($"AVPerformanceScan GetAssestsSnapshot - Signed startup app is skipped from scanning:{i}");
                    }
                }

                // regItems first holds the Run/RunOnce items and is then replaced by the App Paths
                // items, so the caller receives only those; the Run/RunOnce paths reach it only
                // through assests.
                regItems = AppLocation.GetRunRunOnceApps(true);
                foreach (var r in regItems)
                {
                    assests.Add(r.AppPath);
                }

                regItems = AppLocation.GetAppPaths(true);
                foreach (var r in regItems)
                {
                    assests.Add(r.AppPath);
                }
                
                // Service image paths go into assests only and are not returned as registry items.
                foreach (var r in AppLocation.GetServicesImagePath(true))
                {
                    assests.Add(r.AppPath);
                }
                
                // Drops null and empty entries and removes case-insensitive duplicates, keeping
                // the first occurrence; for example "C:\Windows" and "c:\windows" collapse to the
                // first one added.
                assests = assests.Where(s => !string.IsNullOrEmpty(s)).Distinct(StringComparer.CurrentCultureIgnoreCase).ToList();

                return true;
            }
            catch(Exception ex)
            {
                Logger.Instance.Error("AVPerformanceScan GetAssestsSnapshot - Error - " + ex.Message);
            }

            return false;
        }
    }
}
