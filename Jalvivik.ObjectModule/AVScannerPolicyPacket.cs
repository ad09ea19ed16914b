using Jalvivik.Common;
using System;
using System.IO;
using System.Reflection;

namespace Jalvivik.ObjectModule
{
    /// <summary>
    /// The scanner policy as the service and the console exchange it. The slider presets come
    /// from the feature config file (AVFeatureConfig.json beside the binaries) that
    /// ReadAVFeatureConfigFile loads; derived policies apply them in GetDefaults.
    /// </summary>
    public class AVScannerPolicyPacket : GenericPacket
    {
        /// <summary>
        /// This is public and mutable, so changing it redirects every later ReadAVFeatureConfigFile
        /// call to another file name.
        /// </summary>
        public static string FeatureConfigFileName = "AVFeatureConfig.json";

        /// <summary>
        /// Values are stored as integers ("SliderMode") in packets and in the registry.
        /// </summary>
        public enum SliderVal
        {
            /// <summary>
            /// Members must keep their numbers, because stored integers are cast back to them.
            /// </summary>
            Default = 0,
            Off = 1,
            Low = 2,
            Recommended = 3,
            High = 4,
            Customize = 5
        }

        public enum AVCThresholdLevel
        {
            Low = 0,
            Recommended = 1,
            High = 2
        }

        public AVScannerPolicyPacket()
        {
            this.Set(Protocol.AVScanner.PGAType, Protocol.AVScanner.SubTypeScannerPolicy, Protocol.AVScanner.AVPoliciesChannelID);
        }

        /// <summary>
        /// Applies the preset of the slider position; the scanner policy itself keeps its values.
        /// </summary>
        protected virtual void GetDefaults(SliderVal SliderMode)
        {
        }

        /// <summary>
        /// Loads the slider presets ("defaults", "low", "recommended", "high") from the feature config
        /// file; null when the file is missing or unreadable.
        /// </summary>
        protected static AVScannerPolicyStore ReadAVFeatureConfigFile()
        {
            try
            {
                // The path is resolved beside the executing assembly, not the working directory,
                // so the lookup does not depend on where the process was started.
                string path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), FeatureConfigFileName);
                if (!File.Exists(path))
                {
                    Logger.Instance.Warn("ReadAVFeatureConfigFile - missing file: " + path);
                    return null;
                }
                return NewtonsoftHelper.DeserializeObject<AVScannerPolicyStore>(File.ReadAllText(path));
            }
            catch (Exception ex)
            {
                // Parse and read errors end here too. Only the message is logged, and the caller
                // gets null.
                Logger.Instance.Error("Error - " + ex.Message);
            }
            return null;
        }

        public bool EnableRT
        {
            get { return GetBooleanValue("EnableRT", false); }
            set { AddBooleanValue("EnableRT", value); }
        }

        public bool OnSnoozePauseScans
        {
            get { return GetBooleanValue("OnSnoozePauseScans", false); }
            set { AddBooleanValue("OnSnoozePauseScans", value); }
        }
    }
}
