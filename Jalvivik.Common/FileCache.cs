/*
 * Maps file paths to same-named files in the assets folder. Init lists that folder's top-level
 * files matching searchPattern under lowercase names. GetCachedPath then swaps any path whose file
 * name is listed for the assets copy, and returns the path unchanged before Init or after Init
 * fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Jalvivik.Common
{
    public class FileCache
    {
        private static String _assetsFolder;
        private static Dictionary<String, String>_filesList;

        public static void Init(String rootFolder, String searchPattern)
        {
            try
            {
                _assetsFolder = Directories.GetAssetsFolder();
                _filesList = Directory.GetFiles(_assetsFolder, searchPattern, SearchOption.TopDirectoryOnly).ToDictionary(item => Path.GetFileName(item).ToLower(), item => "");
            }
            catch (Exception e)
            {
                Logger.Instance.Warn(e);
            }
        }

        public static String GetCachedPath(String path)
        {
            try
            {
                if (String.IsNullOrEmpty(_assetsFolder) || _filesList == null)
                    return path;

                // Lowercasing makes the lookup case-insensitive, so C:\x\Logo.PNG becomes the
                // assets path ending in logo.png.
                String key = Path.GetFileName(path).ToLower();
                if (!_filesList.ContainsKey(key))
                    return path;

                return Path.Combine(_assetsFolder, key);
            }
            catch (Exception e)
            {
                Logger.Instance.Warn(e);
                return path;
            }
        }
    }
}
