/*
 * Persists a list of new-feature indicator records as one JSON file in the databases folder. Load
 * reads and deserializes the whole file, and Save serializes the whole list and overwrites the
 * file. Both run under the same static lock and log any exception instead of throwing it. Load
 * falls back to an empty list, and Save reports failure by returning false.
 */
using Jalvivik.Common;
using Jalvivik.ObjectModule.Net;
using System;
using System.Collections.Generic;
using System.IO;
using static Jalvivik.Common.Logger;

namespace Jalvivik.ObjectModule.NewFeatureUIIndicator
{
    public class NewFeatureUIIndicatorItem
    {
        public DateTime insertTime;
        public FeatureType featureType;
        public string featureName;
        public bool accessedByUser;
    }
    public class NewFeatureUIIndicator
    {
        /// <summary>
        /// Shared by Load and Save, so that within this process a read cannot run while a write to
        /// the same file is in progress.
        /// </summary>
        static private object _locker = new object();
        private static readonly string _dbPath = Path.Combine(Directories.GetDatabasesFolder(), "NewFeatureIndicator.json");

        public static List<NewFeatureUIIndicatorItem> Load()
        {
            try
            {
                lock (_locker)
                {
                    if (File.Exists(_dbPath))
                    {
                        string content = File.ReadAllText(_dbPath);
                        Logger.Instance.Trace("NewFeatureUIIndicator Load - content: " + content);
                        return NewtonsoftHelper.DeserializeObject<List<NewFeatureUIIndicatorItem>>(content);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("NewFeatureUIIndicator Load Error - " + ex.Message);
            }
            // Reached when the file does not exist yet or when reading or parsing threw, so
            // callers get an empty list instead of an exception.
            return new List<NewFeatureUIIndicatorItem>();
        }

        public static bool Save(List<NewFeatureUIIndicatorItem> items)
        {
            try
            {
                lock (_locker)
                {
                    // A null list throws here on Count; the catch below logs it and returns false.
                    Logger.Instance.Trace(string.Format("NewFeatureUIIndicator Save - items count: {0}", items.Count));
                    File.WriteAllText(_dbPath, NewtonsoftHelper.SerializesObject(items));
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("NewFeatureUIIndicator Save Error - " + ex.Message);
                return false;
            }
            return true;
        }
    }
}
