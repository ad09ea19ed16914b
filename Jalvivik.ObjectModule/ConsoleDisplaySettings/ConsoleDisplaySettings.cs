/*
 * Keeps each feature's console report display settings in a JSON file in the databases folder.
 * Load creates the file with defaults the first time it runs, then returns the file's raw text.
 * Save replaces the whole file with the caller's text. Both hold one static lock, so creating,
 * reading and writing never overlap within this process. The ConsoleSettings property turns the
 * dictionary into and out of the packet's "ConsoleSettings" stored value.
 */
using System;
using System.Collections.Generic;
using Jalvivik.ObjectModule;
using Jalvivik.Common;
using Jalvivik.ObjectModule.Net;
using System.IO;

namespace Jalvivik.ObjectModule.ConsoleDisplaySettings
{
    public struct LogoCEYQInfo
    {
        public int LeftMargin { get; set; }
        public int BottomMargin { get; set; }
        public int Height { get; set; }
        public string Font { get; set; }
        public int FontSize { get; set; }
        public string Color { get; set; }
    }
    /// <summary>
    /// Holds one feature's report chart choice, whether bars are shown, and the report span in
    /// days.
    /// </summary>
    public sealed class ConsoleDisplaySettingsItem
    {
        public ReportChartType2 ReportType;
        public Boolean ShowBars;
        public int ReportDurationDays;
    }
    public class ConsoleDisplaySettings : GenericPacket
    {
        /// <summary>
        /// This path is set up once, when the type first initializes. If finding the folder throws,
        /// that surfaces as a TypeInitializationException.
        /// </summary>
        private static string DBFilePath = Path.Combine(Jalvivik.Common.Directories.GetDatabasesFolder(), "ConsoleDisplaySettings.json");
        /// <summary>
        /// This is the only lock guarding the file. Create is called only while Load holds it.
        /// </summary>
        static private object _locker = new object();

        public System.Collections.Generic.Dictionary<FeatureType, ConsoleDisplaySettingsItem> ConsoleSettings
        {
            // Each read deserializes a new dictionary. Editing the returned dictionary changes
            // nothing stored until it is assigned back through the setter.
            get { return NewtonsoftHelper.DeserializeObject<System.Collections.Generic.Dictionary<FeatureType, ConsoleDisplaySettingsItem>>(GetStored("ConsoleSettings"), true, false); }
            set { Store("ConsoleSettings", NewtonsoftHelper.SerializesObject(value)); }
        }

        private static Boolean Create()
        {
            GenericPacket settings = null;
            System.Collections.Generic.Dictionary<FeatureType, ConsoleDisplaySettingsItem> Consoledata = new System.Collections.Generic.Dictionary<FeatureType, ConsoleDisplaySettingsItem>(); ;

            try
            {

                // If the file already exists, Create returns true without reading or checking it.
                if (!File.Exists(DBFilePath))
                {
                    settings = new GenericPacket(Protocol.UserInterface.Type, Protocol.SubTypeDisplaySettingPolicy, System.Guid.NewGuid().ToString());
                    // Eight features each get a Summary chart and a duration of 0 days. ShowBars
                    // is left at its default of false.
                    Consoledata.Add(FeatureType.AntiVirusFeature, new ConsoleDisplaySettingsItem { ReportType = ReportChartType2.Summary, ReportDurationDays = 0 });
                    Consoledata.Add(FeatureType.myKidsFeature, new ConsoleDisplaySettingsItem { ReportType = ReportChartType2.Summary, ReportDurationDays = 0 });
                    Consoledata.Add(FeatureType.TuneupFeature, new ConsoleDisplaySettingsItem { ReportType = ReportChartType2.Summary, ReportDurationDays = 0 });
                    Consoledata.Add(FeatureType.VulnerabilityFeature, new ConsoleDisplaySettingsItem { ReportType = ReportChartType2.Summary, ReportDurationDays = 0 });
                    Consoledata.Add(FeatureType.BackupFeature, new ConsoleDisplaySettingsItem { ReportType = ReportChartType2.Summary, ReportDurationDays = 0 });
                    Consoledata.Add(FeatureType.TuneupSAFeature, new ConsoleDisplaySettingsItem { ReportType = ReportChartType2.Summary, ReportDurationDays = 0 });
                    Consoledata.Add(FeatureType.VulnerabilitySAFeature, new ConsoleDisplaySettingsItem { ReportType = ReportChartType2.Summary, ReportDurationDays = 0 });
                    Consoledata.Add(FeatureType.BackupSAFeature, new ConsoleDisplaySettingsItem { ReportType = ReportChartType2.Summary, ReportDurationDays = 0 });

                    
                    // The dictionary is stored as a serialized string inside the packet, the same
                    // form the ConsoleSettings getter reads back.
                    settings.Store("ConsoleSettings", NewtonsoftHelper.SerializesObject(Consoledata));

                    File.WriteAllText(DBFilePath, settings.ToJson());
                }
                return true;

            }
            catch (Exception ex)
            {
                Logger.Instance.Error("ConsoleDisplaySettings2 Create Error:" + ex.Message, true);
            }

            return false;
        }

        public static string Load()
        {
            try
            {
                lock (_locker)
                {
                    // Create's result is ignored. If creation failed and no file exists,
                    // ReadAllText throws and the catch below handles it.
                    Create();

                    return File.ReadAllText(DBFilePath);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("ConsoleDisplaySettings2 Load Error: " + ex.Message, true);
            }

            // On any failure the caller gets a serialized empty dictionary instead of the file's
            // packet text.
            return NewtonsoftHelper.SerializesObject(new System.Collections.Generic.Dictionary<FeatureType, ConsoleDisplaySettingsItem>());
        }

        public static Boolean Save(string packet)
        {
            try
            {
                lock (_locker)
                {
                    // The text is written exactly as given, replacing the whole file.
                    File.WriteAllText(DBFilePath, packet);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("ConsoleDisplaySettings2 Save Error: " + ex.Message, true);
            }
            return false;
        }

    }
}
