/*
 * Static helpers for drive queries, folder deletion, file copying, folder size and file-count
 * totals, readable byte sizes and checking a path as a target folder. Most methods catch
 * exceptions, log them through Logger and return a fallback such as -1, false or a partial total.
 * DeleteFolderDelayed starts, as a hidden process, the command that GetDeleteFolderCommand builds
 * from a copy of a helper utility placed in the temp data folder. GetPathStats relies on the
 * recursive GetDirectoryStats, and SOS_BytesToUnitDescription on BytesToUnitDescription.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Jalvivik.Common
{
    public class DirectoryHelper
    {
        /// <summary>
        /// Matches drive.Name exactly, so driveName must have DriveInfo's form such as "C:\" and
        /// "C:" finds nothing. When no ready drive matches, or enumeration throws, the result is
        /// -1.
        /// </summary>
        public static long GetTotalFreeSpace(string driveName)
        {
            try
            {
				foreach (DriveInfo drive in DriveInfo.GetDrives())
				{
					if (drive.IsReady && drive.Name == driveName)
					{
						return drive.AvailableFreeSpace;
					}
				}

            }
            catch (Exception e)
            {
                Logger.Instance.Error($"Error - {e.Message}");
            }

            return -1;
        }

        public static bool IsNetworkPath(string path)
        {
            try 
            {
                // A leading slash or backslash, as in a UNC path like \\server\share, counts as
                // network without querying any drive.
                if (path.StartsWith("/") || path.StartsWith("\\"))
                    return true;

                // A relative path has an empty root, so DriveInfo throws and the catch returns
                // false; a null path fails earlier, at StartsWith, with the same result.
                DriveInfo info = new DriveInfo(Path.GetPathRoot(path));
                
                return (info.DriveType == DriveType.Network);

            }
            catch (Exception e)
            {
                Logger.Instance.Error($"Error - {e.Message}");
            }

            return false;
        }

        public static bool IsRemovableDrive(string drive)
        {
            try
            {
                DriveInfo info = new DriveInfo(Path.GetPathRoot(drive));
                
                return (info.DriveType == DriveType.Removable);
            }
            catch (Exception e)
            {
                Logger.Instance.Error($"IsRemovableDrive Error - {e.Message}");
            }

            return false;
        }

        /// <summary>
        /// Prepares a command line that deletes a folder through the helper utility. The utility is
        /// first copied, with the assemblies it loads, to a uniquely named file in the temp data
        /// folder, so it can run while the application folder, its own source included, is being
        /// removed.
        /// </summary>
        public static bool GetDeleteFolderCommand(string folderToDelete, out string command, out string arg)
        {
            command = arg = string.Empty;
            try
            {
                string appPath = new FileInfo(Assembly.GetExecutingAssembly().Location).DirectoryName;
                string jalvivikUtilityFullPath = Path.Combine(appPath, GlobalVar.JalvivikUtilityName);
                // GetTempFileName creates an empty temp file and returns its path, and that file's
                // name gives a unique suffix, so tmpA1.tmp yields Jalvivik.utility.tmpA1.exe in
                // the stored-data temp folder.
                string destPath = Path.Combine(Directories.GetStoredDataTempFolder(), @"Jalvivik.utility." + Path.GetFileNameWithoutExtension(Path.GetTempFileName()));
                destPath += ".exe";
				try 
                {
                    File.Delete(destPath);
                } 
                catch (Exception){}

                // A failed copy returns false with command and arg still empty.
                if (!Net35.Exports.CopyProgram(jalvivikUtilityFullPath, destPath))
                {
                    return false;
                }
                command = destPath;
                // The arguments are delete_folder, then the folder wrapped in GlobalVar._slash on
                // both sides, then the current process id; a null or empty folderToDelete selects
                // the application's own folder.
                arg = $"delete_folder {GlobalVar._slash}{(string.IsNullOrEmpty(folderToDelete)? appPath : folderToDelete)}{GlobalVar._slash} {System.Diagnostics.Process.GetCurrentProcess().Id.ToString()}";
                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.Error($"GetDeleteFolderCommand Error - {e.Message}");
            }

            return false;
        }

        /// <summary>
        /// With the default empty argument the application's own folder is the target. The command
        /// runs hidden, and the command line and the ExecuteProcess result are logged.
        /// </summary>
        public static void DeleteFolderDelayed(string folderToDelete = "")
        {
            try
            {
                string cmd;
                string arg = string.Empty;
                DirectoryHelper.GetDeleteFolderCommand(folderToDelete, out cmd, out arg);

                bool res = ProcessHelper.ExecuteProcess(cmd, arg, 0, System.Diagnostics.ProcessWindowStyle.Hidden);
                Logger.Instance.Trace($"Executed : {cmd} with args : {arg}, res = {res}");
            }
            catch (Exception e)
            {
                Logger.Instance.Error($"DeleteFolderDelayed exception - {e.Message}");
            }
        }

        /// <summary>
        /// Nothing to delete (a null, empty or missing folder) counts as success. With recursive
        /// set, the folder and its whole tree are removed. Otherwise only files directly inside are
        /// deleted, and undeletable files or listing errors still return true. Only an exception
        /// from Exists or Directory.Delete gives false.
        /// </summary>
        public static bool DeleteAll(string Folder, bool recursive = false)
        {
            try
            {
                if (string.IsNullOrEmpty(Folder) || !Directory.Exists(Folder))
                {
                    return true;
                }

                if (recursive)
                {
                    Directory.Delete(Folder, true);
                }
                else
                {
                    try
                    {
                        var files = Directory.GetFiles(Folder, "*", !recursive ? SearchOption.TopDirectoryOnly : SearchOption.AllDirectories);

                        if (files != null && files.Count() > 0)
                        {
                            foreach (var file in files)
                            {
                                try
                                {
                                    File.Delete(file);
                                }
                                catch (Exception) { }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Instance.Error($"DeleteAll Files Error - {e.Message}");
                    }

                }

                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.Error($"DeleteAll All Files Error - {e.Message}");
            }

            return false;
        }

        /// <summary>
        /// Copies only top-level files, creating targetDir if needed and overwriting same-named
        /// files. The first failing copy returns false, and files copied before it stay.
        /// </summary>
        public static bool CopyFiles(string sourceDir, string targetDir)
        {
            try
            {
                if (!Directory.Exists(targetDir))
                {
                    Directory.CreateDirectory(targetDir);
                }

                foreach (var file in Directory.GetFiles(sourceDir))
                {
                    File.Copy(file, Path.Combine(targetDir, Path.GetFileName(file)), true);
                }

                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.Error($"Error - {e.Message}");
            }

            return false;
        }

        /// <summary>
        /// Files are copied before subfolders, each subfolder into a same-named folder under
        /// targetDir. Every level catches its own exceptions, so a failing subfolder is logged and
        /// its parent goes on with the next one; the caller learns of no failure.
        /// </summary>
        public static void RecusriveCopy(string sourceDir, string targetDir)
        {
            try
            {
                if (!Directory.Exists(targetDir))
                {
                    Directory.CreateDirectory(targetDir);
                }

                foreach (var file in Directory.GetFiles(sourceDir))
                {
                    File.Copy(file, Path.Combine(targetDir, Path.GetFileName(file)), true);
                }

                foreach (var directory in Directory.GetDirectories(sourceDir))
                {
                    RecusriveCopy(directory, Path.Combine(targetDir, Path.GetFileName(directory)));
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error($"Error - {e.Message}");
            }
        }

        /// <summary>
        /// Null, empty or missing folders give 0. GetFiles lists the whole tree in one call, so one
        /// unreadable subfolder makes the result 0, while a failure reading a length returns the
        /// sum so far.
        /// </summary>
        public static long GetDirectorySizeBytes(string folderPath)
        {
            long size = 0;
            try
            {
                if (string.IsNullOrEmpty(folderPath))
                    return size;

                if (!Directory.Exists(folderPath))
                    return size;

                string[] files = Directory.GetFiles(folderPath, "*", SearchOption.AllDirectories);
                if (files == null) return size;

                FileInfo fi = null;
                foreach (string name in files)
                {
                    fi = new FileInfo(name);
                    size += fi.Length;
                }

            }
            catch (Exception)
            {
            }
            return size;
        }

        /// <summary>
        /// A folder gets its totals from GetDirectoryStats; an existing file counts as one file of
        /// its own length; anything else gives zeros and isFolder false.
        /// </summary>
        public static void GetPathStats(string path, out long fileCount, out long filesSizeBytes, out bool isFolder)
        {
            if (!Directory.Exists(path))
            {
                if (!File.Exists(path))
                {
                    //Not found
                    fileCount = filesSizeBytes = 0;
                    isFolder = false;
                }
                else
                {
                    FileInfo fi = new FileInfo(path);
                    fileCount = 1;
                    filesSizeBytes = fi.Length;
                    isFolder = false;
                }
            }
            else
            {
                isFolder = true;
                GetDirectoryStats(path, out fileCount, out filesSizeBytes);
            }
            
        }

        /// <summary>
        /// Subfolders are totalled first by recursion, then the files directly in sDir are added.
        /// Each call catches its own exceptions and reports what it had summed, so an unreadable
        /// subfolder adds 0 while its siblings still count: two files of 100 and 50 bytes beside
        /// one unreadable subfolder give 2 files and 150 bytes.
        /// </summary>
        public static void GetDirectoryStats(string sDir, out long fileCount, out long filesSizeBytes)
        {
            long fcount = 0;
            long size = 0;
            long totalFileCount = 0;
            long totalSize = 0;
            try
            {
                foreach (string d in Directory.GetDirectories(sDir))
                {
                    GetDirectoryStats(d, out fcount, out size);
                    totalFileCount += fcount;
                    totalSize += size;
                }
                foreach (string f in Directory.GetFiles(sDir))
                {
                    totalFileCount++;
                    FileInfo fi = new FileInfo(f);
                    totalSize += fi.Length;
                }

                fileCount = totalFileCount;
                filesSizeBytes = totalSize;
            }
            catch { }

            fileCount = totalFileCount;
            filesSizeBytes = totalSize;
        }

        /// <summary>
        /// Only an exact zero changes: it reads "0 KB" instead of "0 Bytes", while 500 still reads
        /// "500 Bytes".
        /// </summary>
        public static string SOS_BytesToUnitDescription(long bytes)
        {
            string size = BytesToUnitDescription(bytes);
            if (size == "0 Bytes")
                return "0 KB";
            else
                return size;
        }

        /// <summary>
        /// Divides by the largest 1024-based unit the value reaches and prints at most two
        /// decimals, with trailing zeros dropped, in the current culture. For example, 1536 gives
        /// "1.5 KB", 1048576 gives "1 MB" and 1023 gives "1023 Bytes", and withSpace false gives
        /// "1.5KB".
        /// </summary>
        public static string BytesToUnitDescription(long bytes, bool withSpace = true)
        {
            float tb = 1024.0f * 1024.0f * 1024.0f * 1024.0f;
            float gb = 1024.0f * 1024.0f * 1024.0f;
            float mb = 1024.0f * 1024.0f;
            float kb = 1024.0f;
            float res = bytes;
            string suffix;
            if (bytes >= tb)
            {
                res = bytes / tb;
                suffix = "TB";
            }
            else if (bytes >= gb && bytes < tb)
            {
                res = bytes / gb;
                suffix = "GB";
            }
            else if (bytes >= mb && bytes < gb)
            {
                res = bytes / mb;
                suffix = "MB";
            }
            else if (bytes >= kb && bytes < mb)
            {
                res = bytes / kb;
                suffix = "KB";
            }
            else
            {
                res = bytes;
                suffix = "Bytes";
            }

            if (!withSpace)
                return string.Format("{0:0.##}{1}", res, suffix);
            else
                return string.Format("{0:0.##} {1}", res, suffix);
        }

		/// <summary>
		/// Accepts a path only if GetFullPath parses it, it is rooted, its drive type is not
		/// NoRootDirectory, RecycleBin.isFolderContainsRecycleBin returns false for it, and it
		/// starts with its own root; any exception gives false.
		/// </summary>
		public static bool ValidateDirectory(string path) {
			
			try
			{
				Path.GetFullPath(path);
				if (!Path.IsPathRooted(path))
				{
					return false;
				}
			}
			catch (Exception)
			{
				return false; 
			}

			try
			{
				DirectoryInfo dir = new DirectoryInfo(path);
				DriveInfo drive = new DriveInfo(dir.Root.ToString());

				// The comparison ignores case. A drive-relative path like "C:Apps" passes
				// IsPathRooted but gets the root "C:\", which "c:apps" does not start with, so it
				// is rejected.
				bool s_rootDriveSlashed = path.ToLower().StartsWith(dir.Root.ToString().ToLower());

				bool s_recycleBin = Common.RecycleBin.isFolderContainsRecycleBin(path);
				Logger.Instance.Trace(String.Format("_onValidateInstallDirectory: driveType: {0}, recycleBin:{1}, rootDriveSlashed:{2}", drive.DriveType.ToString(), s_recycleBin, s_rootDriveSlashed));
				if (drive.DriveType == DriveType.NoRootDirectory
					 || s_recycleBin || !s_rootDriveSlashed)
				{
					return false;
				}
			}
			catch (Exception)
			{
				return false;
			}

			return true;

		}
    }
}
