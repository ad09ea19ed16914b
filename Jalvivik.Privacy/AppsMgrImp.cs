/*
 * Builds a snapshot of installed packaged apps that declare microphone, webcam or full-trust
 * capabilities, and looks up a package's install folder by family name. GetSystemAppsSnapshot
 * lists packages through PackageManager, keeps the newest version of each family, and runs
 * GetAppItem for each one on tasks started in batches of five. GetAppItem reads and parses each
 * package's AppxManifest.xml, matches its capabilities against the requested flags, and passes
 * kept packages to GetAppItemFromPackage, which copies package metadata into an AppItem with
 * per-field fallbacks. Failures are reported through the optional log callback, and failed or
 * filtered packages are left out of the result.
 */
using Jalvivik.ObjectModule.AppsMgr;
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.ApplicationModel;
using Windows.Management.Deployment;
using Windows.Storage;
using System.Xml.Linq;
using System.Threading.Tasks;
using System.Management;

namespace Jalvivik.Privacy
{
    public class AppsMgrImp
    {
        /// <summary>
        /// Returns null when no capability flag is requested or package enumeration fails;
        /// otherwise returns a list, possibly empty, of the packages that declare at least one
        /// requested capability. The log callback may be null, so every call goes through ?. or a
        /// null check.
        /// </summary>
        public static List<AppItem> GetSystemAppsSnapshot(string userSecurityID, AppCapability capabilities, Action<LogTag, string> log)
        {
            DateTime start = DateTime.Now;

            log?.Invoke(LogTag.Trace, "GetSystemAppsSnapshot Started");

            List<AppItem> appItems = new List<AppItem>();

            // StoreApps can support MIC and Camera
            bool filterMic = capabilities.HasFlag(AppCapability.Mic);
            bool filterCam = capabilities.HasFlag(AppCapability.Camera);
            bool filterFullTrust = capabilities.HasFlag(AppCapability.FullTrust);

            log?.Invoke(LogTag.Trace, $"Requested capabilities: {capabilities}");

            // Sanity
            if (!filterMic && !filterCam && !filterFullTrust)
            {
                // An empty request is rejected rather than returning an empty list, so callers
                // must handle null.
                log?.Invoke(LogTag.Error, "Invalid argument capabilities");
                return null;
            }

            // Get packages from user
            List<Package> packages = null;

            try
            {
                PackageManager packageManager = new PackageManager();
                // "*" is a sentinel meaning all users, which uses the overload without a user; any
                // other value is passed through as a security identifier.
                if (userSecurityID == "*")
                {
                    packages = packageManager.FindPackages().ToList();
                }
                else
                {
                    packages = packageManager.FindPackagesForUser(userSecurityID).ToList();
                }

            }
            catch (Exception e)
            {
                // Enumeration errors give the same null result as invalid arguments, so a caller
                // cannot tell the two apart from the return value.
                log?.Invoke(LogTag.Error, $"GetSystemAppsSnapshot - Failed to retrieve packages for user {userSecurityID}: Exception: {e}");
                return null;
            }

            if (packages == null)
            {
                return null;
            }

            log?.Invoke(LogTag.Trace, $"GetSystemAppsSnapshot - retrieved {packages.Count} packages for user {userSecurityID}");

            // Group packages by name
            List<Package> packagesFiltered = packages.GroupBy(p => p.Id.FamilyName).Select(g => g.OrderByDescending(p => new Version(p.Id.Version.Major, p.Id.Version.Minor, p.Id.Version.Build, p.Id.Version.Revision)).First()).ToList();

            int timeout = 2000;
            List<Task<AppItem>> tasks = new List<Task<AppItem>>();
            foreach (var p in packagesFiltered)
            {
                // The tasks are created cold with new Task, so nothing runs until the batch loop
                // starts them. The foreach variable is fresh on each iteration, so each lambda
                // captures its own package.
                tasks.Add(new Task<AppItem>(() => GetAppItem(p, filterMic, filterCam, filterFullTrust, timeout, log)));
            }

            int count = 0;
            // Batch size: at most this many packages are inspected at once.
            int nPacks = 5;
            Task<AppItem>[] tasksToRun;

            do
            {
                // Each pass takes the next slice; with 12 tasks the passes take 5, 5 and 2, and
                // the fourth pass gets an empty array, which ends the loop. ToArray never returns
                // null, so only the length check matters.
                tasksToRun = tasks.Skip(count * nPacks).Take(nPacks).ToArray();
                count++;

                // Starts asynchronus task
                if (tasksToRun != null && tasksToRun.Length > 0)
                {
                    foreach (Task<AppItem> task in tasksToRun)
                        task.Start();

                    // Waits for tasks to end
                    Task[] tasksAsync = tasksToRun.ToArray();
                    // The bound is tasksToRun.Length * timeout * 1000 milliseconds, e.g. 5 * 2000
                    // * 1000 for a full batch. If WaitAll returns on that bound, the next batch
                    // starts while the earlier tasks may still be running.
                    Task.WaitAll(tasksAsync, tasksToRun.Length * timeout * 1000);
                }
            } while (tasksToRun != null && tasksToRun.Length > 0);

            foreach (Task<AppItem> task in tasks)
            {
                // Only tasks that finished and produced an item are kept; faulted or still-running
                // tasks and packages that GetAppItem rejected with null are left out.
                if (task.Status == TaskStatus.RanToCompletion && task.Result != null)
                    appItems.Add(task.Result);
            }

            log?.Invoke(LogTag.Trace, "GetSystemAppsSnapshot Ended - Running time: " + (DateTime.Now - start).TotalMilliseconds.ToString());
            return appItems;
        }

        /// <summary>
        /// Returns the install path of the first package in the given family, for one user when sid
        /// is non-empty or across all users otherwise, and null on any failure.
        /// </summary>
        public static string GetSystemAppFolder(string sid, string idFamilyName, Action<LogTag, string> log)
        {
            try
            {
                PackageManager packageManager = new PackageManager();
                List<Package> packages = null;
                if (!string.IsNullOrEmpty(sid))
                {
                    packages = packageManager.FindPackagesForUser(sid, idFamilyName).ToList();
                }
                else
                {
                    packages = packageManager.FindPackages(idFamilyName).ToList();
                }

                // First throws when no package matches, which the catch below turns into a logged
                // warning and a null result.
                return packages.First().EffectivePath;
            }
            catch (Exception e)
            {
                if (log != null)
                    log(LogTag.Warning, e.ToString());
            }

            return null;
        }

        /// <summary>
        /// Returns an AppItem for pkg only when its manifest declares a capability selected by one
        /// of the filter flags; every unreadable property, timeout failure, parse error or
        /// filtered-out package yields null.
        /// </summary>
        private static AppItem GetAppItem(Package pkg, bool filterMic, bool filterCam, bool filterFullTrust, int timeout, Action<LogTag, string> log)
        {
            string pkgName = null;
            string pkgIdFamilyName = null;

            // Bundles are skipped outright, before any manifest is read.
            if (pkg.IsBundle)
                return null;

            // Gets Id.Name
            try
            {
                pkgName = pkg.Id.Name;
            }
            catch (Exception e)
            {
                if (log != null)
                    log(LogTag.Warning, $"Failed to retrieve ID.Name. Exception: {e}");
                return null;
            }

            // Try to get Publiser Id
            try
            {
                // The value is discarded; only a failure to read it is logged, and processing
                // continues.
                var t = pkg.Id.PublisherId;
            }
            catch (Exception e)
            {
                if (log != null)
                    log(LogTag.Trace, $"Failed to retrieve ID.PubliserId for {pkgName}. Exception: {e}");
            }

            // Try to get Family Nam
            try
            {
                // On failure pkgIdFamilyName stays null and processing continues, so the exclusion
                // check below cannot match.
                pkgIdFamilyName = pkg.Id.FamilyName;
            }
            catch (Exception e)
            {
                if (log != null)
                    log(LogTag.Trace, $"Failed to retrieve ID.PubliserId. Exception: {e}");
            }

            // This one family name is always excluded from the snapshot.
            if (pkgIdFamilyName == "Microsoft.MicrosoftEdge_8wekyb3d8bbwe")
            {
                if (log != null)
                    log(LogTag.Warning, "Ignoring package (hard-coded): " + pkg.Id.FamilyName);
                return null;
            }

            if (log != null)
                log(LogTag.Trace, "Trying to retreive information for Package: " + pkg.Id.FamilyName);
            // Finds capabilities

            StorageFolder pkgFolder = null;
            try
            {
                // Without the install folder there is no manifest to read, so the package is
                // dropped.
                pkgFolder = pkg.EffectiveLocation;
            }
            catch (Exception e)
            {
                if (log != null)
                    log(LogTag.Warning, $"Failed to resolve package folder for {pkgName}. Exception: {e}");
                return null;
            }

            Task<StorageFile> taskPkgFile = pkgFolder.GetFileAsync("AppxManifest.xml").AsTask();
            StorageFile pkgFile = null;

            try
            {
                // Wait(timeout) only decides whether a timeout is logged; Result then blocks until
                // the task actually finishes. A faulted task rethrows through Result and lands in
                // the catch.
                if (!taskPkgFile.Wait(timeout) && log != null)
                    log(LogTag.Warning, $"Failed to load AppxManifest.xml for {pkgName}. Timeout ({timeout})");
                pkgFile = taskPkgFile.Result;
            }
            catch (Exception e)
            {
                if (log != null)
                    log(LogTag.Warning, $"Failed to load AppxManifest.xml for {pkgName}. Exception: {e}");
                return null;
            }

            // pkgFile is non-null here because any failure to get it returned above.
            Task<string> taskPkgFileText = Windows.Storage.FileIO.ReadTextAsync(pkgFile).AsTask();
            string pkgFileText = null;

            try
            {
                if (!taskPkgFileText.Wait(timeout) && log != null)
                    log(LogTag.Warning, $"Failed to read AppxManifest.xml for {pkgName}. Timeout ({timeout})");
                pkgFileText = taskPkgFileText.Result;
            }
            catch (Exception e)
            {
                if (log != null)
                    log(LogTag.Warning, $"Failed to read AppxManifest.xml for {pkgName}. Exception: {e}");
                return null;
            }

            bool isMic = false;
            bool isCam = false;
            bool isFullTrust = false;
            string logo = null;

            try
            {
                // All element matching uses LocalName, so manifest namespaces are ignored. caps
                // gathers every element nested anywhere under a Capabilities element inside a
                // Package element.
                XDocument xDoc = XDocument.Parse(pkgFileText);

                // Gets cap's 
                List<XElement> caps = xDoc.Descendants().Where(d => d.Name.LocalName == "Package").SelectMany(p => (p.Descendants().Where(d => d.Name.LocalName == "Capabilities"))).SelectMany(c => c.Descendants()).ToList();

                // ToList never returns null, so the real test is emptiness; a manifest with no
                // capabilities rejects the package.
                if (caps == null || caps.Any() == false)
                {
                    if (log != null)
                        log(LogTag.Warning, "No capabilities found in AppxManifest.xml for " + pkgName + ".");
                    return null;
                }

                // Each capability's Name attribute is lowercased and substring-matched, so
                // "runFullTrust" matches "runfulltrust". Elements without a Name attribute yield
                // null, which compares as false.
                isMic = caps.Any(cap => cap.Attributes().FirstOrDefault(attr => attr.Name.LocalName == "Name")?.Value.ToLower().Contains("microphone") == true);
                isCam = caps.Any(cap => cap.Attributes().FirstOrDefault(attr => attr.Name.LocalName == "Name")?.Value.ToLower().Contains("webcam") == true);
                isFullTrust = caps.Any(cap => cap.Attributes().FirstOrDefault(attr => attr.Name.LocalName == "Name")?.Value.ToLower().Contains("runfulltrust") == true);

                // The logo is the first Logo element under Package/Properties, taken as a path
                // relative to the install folder.
                List<XElement> logos = xDoc.Descendants().Where(d => d.Name.LocalName == "Package").SelectMany(p => (p.Descendants().Where(d => d.Name.LocalName == "Properties"))).SelectMany(p => (p.Descendants().Where(d => d.Name.LocalName == "Logo"))).ToList();
                try
                {
                    // When there is no Logo element, First throws; the inner catch logs it and
                    // logo stays null without rejecting the package.
                    logo = System.IO.Path.Combine(pkg.EffectivePath, logos.First().Value);
                }
                catch (Exception e)
                {
                    if (log != null)
                        log(LogTag.Warning, $"Failed to find logo in AppxManifest.xml for {pkgName}. Exception: {e}");
                }
            }
            catch (Exception e)
            {
                if (log != null)
                    log(LogTag.Warning, $"Failed to find capabilities in AppxManifest.xml for {pkgName}. Exception: {e}");
                return null;
            }

            // A package is kept when it declares at least one requested capability. Example: with
            // only filterMic set, a package declaring only webcam is dropped, and one declaring
            // webcam and microphone is kept.
            if (!(isMic && filterMic) && !(isCam && filterCam) && !(isFullTrust && filterFullTrust))
            {
                if (log != null)
                    log(LogTag.Trace, $"Package {pkg.Id.FamilyName} filters out, mic && filterMic:{isMic && filterMic}, cam && filterCam:{isCam && filterCam}, fullTrust && filterFullTrust:{isFullTrust && filterFullTrust}");
                return null;
            }

            if (log != null)
                log(LogTag.Trace, "Package " + pkg.Id.FamilyName + " filters in. Getting more info");

            AppItem appItem = GetAppItemFromPackage(pkg, log);
            if (appItem == null)
            {
                if (log != null)
                    log(LogTag.Trace, "Failed to get additional info for Package " + pkg.Id.FamilyName + ".");
                return null;
            }

            if (log != null)
                log(LogTag.Trace, "Package " + pkg.Id.FamilyName + " added");

            // Capabilities records everything detected, not just what was requested: requesting
            // Mic for a package with microphone and webcam gives Mic | Camera.
            appItem.Capabilities = AppCapability.None;

            if (isMic)
                appItem.Capabilities |= AppCapability.Mic;
            if (isCam)
                appItem.Capabilities |= AppCapability.Camera;
            if (isFullTrust)
                appItem.Capabilities |= AppCapability.FullTrust;

            // The manifest logo is used only when GetAppItemFromPackage could not read pkg.Logo or
            // got an empty string.
            if (string.IsNullOrEmpty(appItem.LogoPath))
                appItem.LogoPath = logo;

            return appItem;
        }

        /// <summary>
        /// Only EffectivePath is required; every other field falls back to an alternative or stays
        /// null when its property throws.
        /// </summary>
        private static AppItem GetAppItemFromPackage(Package pkg, Action<LogTag, string> log)
        {
            AppItem appItem = new AppItem
            {
                Type = AppType.SystemApp
            };


            try
            {
                appItem.Path = pkg.EffectivePath;
            }
            catch (Exception e)
            {
                if (log != null)
                    log(LogTag.Trace, $"Failed to get EffectivePath for {pkg.Id.Name}. Exception: {e}");
                return null;
            }

            try
            {
                appItem.PublisherdName = pkg.PublisherDisplayName;
            }
            catch (Exception e)
            {
                if (log != null)
                    log(LogTag.Trace, $"Failed to get PublisherDisplayName for {pkg.Id.Name}. Will try ID.Publisher. Exception: {e}");
                // Falls back to the raw publisher from the package identity when the display name
                // cannot be read.
                try
                {
                    appItem.PublisherdName = pkg.Id.Publisher;
                }
                catch (Exception z)
                {
                    if (log != null)
                        log(LogTag.Trace, $"Failed to get Id.Publisher for {pkg.Id.Name}. Exception: {z}");
                }
            }

            try
            {
                appItem.PublisherdID = pkg.Id.PublisherId;
            }
            catch (Exception e)
            {
                if (log != null)
                    log(LogTag.Trace, $"Failed to get Id.PublisherId for {pkg.Id.Name}. Exception: {e}");
            }

            try
            {
                appItem.DisplayName = pkg.DisplayName;
            }
            catch (Exception e)
            {
                if (log != null)
                    log(LogTag.Trace, $"Failed to get DisplayName for {pkg.Id.Name}. Will use ID.Name Exception: {e}");
                // Fallback display name is the identity name without "Microsoft.", e.g.
                // "Microsoft.Sample" becomes "Sample".
                appItem.DisplayName = pkg.Id.Name.Replace("Microsoft.", "");
            }

            try
            {
                appItem.IDFamilyName = pkg.Id.FamilyName;
            }
            catch (Exception e)
            {
                if (log != null)
                    log(LogTag.Trace, $"Failed to get Id.FamilyName for {pkg.Id.Name}. Exception: {e}");
            }

            try
            {
                // Logo is a Uri, so this stores its string form.
                appItem.LogoPath = pkg.Logo.ToString();
            }
            catch (Exception e)
            {
                if (log != null)
                    log(LogTag.Trace, $"Failed to get Logo for {pkg.Id.Name}. Exception: {e}");
            }

            return appItem;
        }

        /// <summary>
        /// Sums physical cores over every processor reported by WMI.
        /// </summary>
        private static int GetNumberOfTaksToRunConcurrently(Action<LogTag, string> log)
        {
            try
            {
                int coreCount = 0;
                foreach (var item in new ManagementObjectSearcher("Select * from Win32_Processor").Get())
                {
                    // NumberOfCores is per processor, so two 8-core processors give 16; with no
                    // instances the result is 0.
                    coreCount += int.Parse(item["NumberOfCores"].ToString());
                }

                return coreCount;
            }
            catch (Exception e)
            {
                if (log != null)
                    log(LogTag.Warning, $"Failed to get number of cores, reverting to 5. Exception: {e}");
                // Any WMI query or parse failure gives a fixed count of 5.
                return 5;
            }
        }
    }
}
