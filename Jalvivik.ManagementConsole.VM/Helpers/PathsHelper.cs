/*
 * Splits input paths into those resolved to app entries and those left unresolved, using one
 * FeaturesDataAccess.ResolvePaths call made with the current session's SID. The returned tuple
 * holds the resolved key/value pairs first and the unresolved input paths second. With filesOnly,
 * resolved entries whose value is not a file URI move to the unresolved list.
 */
using Jalvivik.ManagementConsole.Net;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ObjectModule.Net;
using System;
using System.Collections.Generic;
using System.Linq;
using Jalvivik.Common;

namespace Jalvivik.ManagementConsole.VM.Helpers
{
    public class PathsHelper
    {
        public static Tuple<List<KeyValuePair<string, string>>, List<string>> ResolvePaths(string[] paths, bool filesOnly, bool bResolveSystemAppsToFamilyID = false)
        {
            // If any single path is a shortcut file, the whole batch is resolved as if it came
            // from a drop.
            bool fromDrop = paths.Any(p => Marshaling.IsShurtcutFilePath(p));

            var list = new FeaturesDataAccess().ResolvePaths(FeatureType.Apps, InteractivityVM.Instance.SID, paths, fromDrop, bResolveSystemAppsToFamilyID).Where(kv => kv.Value != null).ToList();

            // An input path is unresolved when no kept pair has it as its key; pairs with a null
            // value were dropped on the line above.
            List<string> nonResolvedPaths = paths.Where(p => !list.Any(kv => kv.Key == p)).ToList();

            if (filesOnly)
            {
                string[] nonFiles = list.Where(p => !IsUriFile(p.Value)).Select(kv => kv.Key).ToArray();
                nonResolvedPaths.AddRange(nonFiles);
                list = list.Where(p => !nonFiles.Contains(p.Key)).ToList();
            }

            return new Tuple<List<KeyValuePair<string, string>>, List<string>>(list, nonResolvedPaths);
        }

        public static bool IsUriFile(string path)
        {
            bool isFile = false;
            // A value that cannot be parsed as a URI counts as not a file instead of throwing.
            try
            {
                Uri uri = new Uri(path);
                isFile = uri.IsFile;
            }
            catch { }
            return isFile;
        }
    }
}
