// Stands in for Windows.Management.Deployment.PackageManager (WinRT), the members Jalvivik.Privacy calls.
// Lists the packages installed under <ProgramFiles>\WindowsApps, one folder per package named
// Name_Version_Architecture_ResourceId_PublisherId, each holding its AppxManifest.xml. Every user
// counts as registered for every installed package.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Windows.ApplicationModel;

namespace Windows.Management.Deployment
{
    public sealed class PackageManager
    {
        private static string PackagesRoot
        {
            get
            {
                string programFiles = Environment.GetEnvironmentVariable("ProgramW6432");
                if (string.IsNullOrEmpty(programFiles))
                {
                    programFiles = Environment.GetEnvironmentVariable("ProgramFiles");
                }

                if (string.IsNullOrEmpty(programFiles))
                {
                    programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                }

                return string.IsNullOrEmpty(programFiles) ? null : Path.Combine(programFiles, "WindowsApps");
            }
        }

        /// <summary>
        /// No elevation is needed here, unlike the real FindPackages(), which lists every user's
        /// packages and requires administrator rights.
        /// </summary>
        public IEnumerable<Package> FindPackages()
        {
            string root = PackagesRoot;
            if (root == null || !Directory.Exists(root))
            {
                return new List<Package>();
            }

            return Directory.GetDirectories(root).Select(Package.FromFolder).Where(p => p != null).ToList();
        }

        public IEnumerable<Package> FindPackages(string packageFamilyName)
        {
            return FindPackages().Where(p => string.Equals(p.Id.FamilyName, packageFamilyName, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>
        /// The SID is ignored, while the real method returns only the packages registered for that
        /// user.
        /// </summary>
        public IEnumerable<Package> FindPackagesForUser(string userSecurityId)
        {
            return FindPackages();
        }

        public IEnumerable<Package> FindPackagesForUser(string userSecurityId, string packageFamilyName)
        {
            return FindPackages(packageFamilyName);
        }
    }
}
