// Stand-in for the Infrascale agent SDK (SOS.SDK.dll, not served by any registry):
// SOS.SDK.Tools.Creators.OnlineBackupSettingsContractCreator, the folders and files an online backup takes.
using System.Collections.Generic;

namespace SOS.SDK.Tools.Creators
{
    public class OnlineBackupSettingsContractCreator
    {
        internal readonly List<string> Dirs = new List<string>();
        internal readonly List<string> Files = new List<string>();

        /// <summary>
        /// Adds a folder, taken with all its subfolders.
        /// </summary>
        public void AddDir(string path)
        {
            Dirs.Add(path);
        }

        public void AddFile(string path)
        {
            Files.Add(path);
        }
    }
}
