/*
 * Turns a tune-up scan packet's JSON report into report items, turns those items into an HTML
 * email body, and fetches the list of apps that vulnerability scans support. GenerateScanReport
 * parses the packet's ScanReport text and replaces the static suggestedCategories map. It then
 * walks either the scan recommendations arrays or the clean objects, section by section. For each
 * section it fills a shared scratch list and adds copies to reports and HTMLReport, tagging each
 * item with a category that _getSuggestedCategoriesByType looks up in that map. It also collects
 * suggestion tags that are grouped into counts at the end. CreateEmailReportFromTemplate later
 * reads the HTMLReport items of a deserialized TuneupScanReport and uses _WarningTR and _GoodTR to
 * build table rows per category. GetSupportedVulnerabilityApps is independent and queries a web
 * service.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Jalvivik.Common;
using Jalvivik.ObjectModule.Common;
using Jalvivik.ObjectModule.Tuneup;
using Jalvivik.ObjectModule.Web;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Jalvivik.ObjectModule.Reports.Tuneup
{
    /// <summary>
    /// Its only state is the static suggestedCategories map. GenerateScanReport replaces that map
    /// on every call, and every category lookup reads it, so concurrent reports on different
    /// instances share and overwrite one map.
    /// </summary>
    public  class TuneupReporter
    {

        // Report class 
        public class ReportItem
        {
            /// <summary>
            /// Category under which the email groups this item. CreateEmailReportFromTemplate
            /// filters HTMLReport on this value to build its performance, speed and stability row
            /// blocks, so an item with any other value never reaches the email.
            /// </summary>
            public ScanCategory CateroyID;
            public string Name;
            /// <summary>
            /// One display string per finding or action. In the email, a non-empty list turns the
            /// item into a warning row and an empty list into a good row, so the count of entries
            /// decides the icon, not their content.
            /// </summary>
            public List<string> Properties;
            public string Description;
            /// <summary>
            /// Holds summary text that is already formatted, a resource pattern filled with counts,
            /// not a raw pattern. The email prints it after the section name on warning rows only.
            /// </summary>
            public string HtmlPattern;
            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="name">Object Name</param>
            /// <param name="description">additional description</param>
            /// <param name="properties">The properties, list of strings</param>
            public ReportItem(string name, string description, List<string> properties, string htmlPattern, ScanCategory category)
            {
                Name = name;
                // Copies the caller's list so that later changes to it do not reach this item.
                // GenerateScanReport reuses and clears one scratch list across sections, so
                // without a copy every item would end up sharing the last section's contents. A
                // null list throws here.
                Properties = new List<string>(properties);
                Description = description;
                HtmlPattern = htmlPattern;
                CateroyID = category;
            }
        }
        /// <summary>
        /// A tag and its count, produced by grouping the suggestion tags at the end of
        /// GenerateScanReport. For example, the tags Registry, Registry, Services become {Registry,
        /// 2} and {Services, 1}.
        /// </summary>
        public class TuneupItemID
        {            
            public string name;
            public int count;           
        }
        /// <summary>
        /// Result of GenerateScanReport. reports gets an item only when a section found or applied
        /// something, except the software-update sections, which always add two. HTMLReport gets a
        /// summary item for most sections even at zero. IDs holds the grouped suggestion counts.
        /// </summary>
        public class TuenupDetailedReport
        {
            public List<ReportItem> reports = new List<ReportItem>();
            /// <summary>
            /// Summary items consumed by CreateEmailReportFromTemplate, which reads HTMLReport from
            /// the deserialized report's DetailedReport and uses each item's Name, Properties
            /// count, HtmlPattern and CateroyID.
            /// </summary>
            public List<ReportItem> HTMLReport = new List<ReportItem>();
            public List<TuneupItemID> IDs = new List<TuneupItemID>();            
        }
        /// <summary>
        /// Maps a lower-cased section key to a lower-cased category name, taken from the report's
        /// suggestedCategories object. It is static, so all instances share it, and it is null
        /// until the first GenerateScanReport call; a lookup before then hits the catch and yields
        /// PERFORMANCE.
        /// </summary>
        public static Dictionary<string, string> suggestedCategories { get; private set; }
        /// <summary>
        /// Get suggestedCategory for each section
        /// </summary>
        /// <param name="key">for each scan section group</param>
        /// <returns>
        /// Category ID mapping to ScanCategory enum
        /// </returns>
        public ScanCategory _getSuggestedCategoriesByType(string key)
        {
            // TryGetValue sets this to null when the key is missing, and a null string in the
            // switch goes to the default branch.
            string category = string.Empty;
            // PERFORMANCE is the result for a missing key, an unrecognised category name, and any
            // exception, such as a null key or a map that was never loaded.
            ScanCategory categoryID = ScanCategory.PERFORMANCE;
            try
            {
                // Lower-casing the key matches the map, whose whole JSON text was lower-cased
                // before it was deserialized. That is why the scan startups section's "Startups"
                // and the clean section's "startups" find the same entry.
                suggestedCategories.TryGetValue(key.ToLower(), out category);
                // Only the three exact lower-case names are recognised. For example, an entry
                // "tasks":"speed" gives SPEED, while "tasks":"other", or no tasks entry at all,
                // gives PERFORMANCE.
                switch (category)
                {
                    case "performance":
                        categoryID = ScanCategory.PERFORMANCE;
                        break;
                    case "speed":
                        categoryID = ScanCategory.SPEED;
                        break;
                    case "stability":
                        categoryID = ScanCategory.STABILITY;
                        break;
                    default:
                        categoryID = ScanCategory.PERFORMANCE;
                        break;
                }
            }
            catch (Exception exception)
            {
                // The ?? substitution keeps the log message intact when the failure came from a
                // null key, since key itself appears in the message.
                Logger.Instance.Error(string.Format("_getSuggestedCategoriesByType error - key:{0} , Error:{1}", key ?? "Empty", exception.Message), false);
            }
            return categoryID;
        }

        /// <summary>
        /// ScanMode 1 reads arrays under report.scan.recommendations, and any other value reads
        /// objects under report.clean. VulnerabilityScan runs only the software-update section;
        /// otherwise every other section runs. Each section has its own try/catch, so a malformed
        /// section is logged and later sections still run. An outer failure returns whatever was
        /// added, with IDs still computed.
        /// </summary>
        public TuenupDetailedReport GenerateScanReport(TuneupScanResponsePacket packet)
        {
            TuenupDetailedReport scanReport = new TuenupDetailedReport();
            // Scratch list shared by every section. Each section clears it before use, and items
            // always receive a copy, so entries never carry from one item into another.
            List<string> property = new List<string>();
            // Second scratch list, used only by the software-update sections. It holds quoted
            // names of installed, up-to-date apps that were not among the updated or recommended
            // ones.
            List<string> DIM_property = new List<string>();
            string reportDescription = string.Empty;
            string reportDescriptionDIM = string.Empty;
            string reportName = string.Empty;
            string reportNameDIM = string.Empty;
            // Holds the current section's summary text. Sections recompute it before adding their
            // HTMLReport item, so each HTMLReport item carries its own section's count text.
            string HTMLString = string.Empty;
            string HTMLStringDIM = string.Empty;
            string HTMLStringTotal = string.Empty;
            // Collects one tag per finding or action. These are fixed section tags, or app names
            // for software updates, and they are grouped into IDs at the end. For example, two
            // registry lines and one task give Registry, Registry, ScheduledTasks.
            List<string> suggestionIDList = new List<string>();
            try
            {
                // Read once and checked by every section: true keeps only the software-update
                // section, false runs the rest.
                bool is_VulnerabilityScan = packet.VulnerabilityScan;
                // Any value other than 1 selects clean. The resulting string is also the property
                // name looked up in the report JSON, so "scan" and "clean" must match the report's
                // keys exactly.
                string mode = packet.GetIntValue("ScanMode", 0) == 1 ? "scan" : "clean";
                // An empty or malformed ScanReport makes JObject.Parse throw. The outer catch logs
                // it, and the method returns an empty report with an empty IDs list.
                JToken report = JObject.Parse(packet.GetValue("ScanReport", ""));
                // The whole JSON text is lower-cased, keys and values alike, so the category
                // switch compares lower-case names. A missing suggestedCategories property throws
                // here and ends processing before any section runs.
                suggestedCategories = JsonConvert.DeserializeObject<Dictionary<string, string>>(report["suggestedCategories"].ToString().ToLower());
                #region mode = scan
                if (mode == "scan")
                {
                    // Every scan section reads an array under scan.recommendations. If
                    // recommendations is not an object, scan is null, and each section then throws
                    // and logs inside its own catch.
                    JObject scan = report[mode]["recommendations"] as JObject;
                    #region performance - registry
                    try
                    {
                        // Registry and the other performance sections run only for ordinary scans,
                        // while software updates run only for vulnerability scans. A single call
                        // therefore never mixes the two groups.
                        if (!is_VulnerabilityScan)
                        {
                            property.Clear();
                            // If the key is absent, GetValue returns null and this line throws.
                            // The catch logs it, and the section adds nothing, not even its
                            // HTMLReport row.
                            if (scan.GetValue("registry").HasValues)
                            {
                                JArray registry = scan.Value<JArray>("registry");
                                if (registry.HasValues)
                                {
                                    reportName = ResourceMgr.Instance.GetStringValue("JID_TuneupReporter_Registry_Recommendations");
                                    reportDescription = ResourceMgr.Instance.GetStringValue("JID_TuneupReporter_Registry_Recommendations_desc");

                                    // Each registry entry adds one line per Fixes element,
                                    // prefixed with its Type. For example, Type "Run" with Fixes
                                    // ["a","b"] gives "Type: Run: a" and "Type: Run: b". An entry
                                    // without Fixes throws and drops the section.
                                    foreach (JToken reg in registry)
                                    {
                                        if (reg["Fixes"].HasValues)
                                        {
                                            foreach (JToken fix in reg["Fixes"].Distinct())
                                            {
                                                property.Add("Type: " + reg["Type"].ToString() + ": " + fix.ToString());
                                            }
                                        }
                                    }

                                    if (property.Count > 0)
                                    {
                                        // Adds one Registry tag per line, so IDs counts individual
                                        // Fixes lines rather than registry entries. For example,
                                        // two entries holding three Fixes in total give Registry
                                        // with a count of 3.
                                        suggestionIDList.AddRange(Enumerable.Repeat("Registry", property.Count));
                                        scanReport.reports.Add(new ReportItem(reportName, reportDescription,
                                                           new List<string>(property),
                                                           HTMLString,
                                                           _getSuggestedCategoriesByType("registry")));
                                    }
                                }
                            }
                            // Runs whether or not anything was found, so a registry row reaches
                            // the email. With zero lines the count is 0, and the empty Properties
                            // list later renders as a good row.
                            string htmlPattern = ResourceMgr.Instance.GetStringValue("JID_TuneupHtmlReporter_Registry_Scan");
                            // The resource pattern receives the number of lines as argument {0}.
                            // For example, three registry lines fill {0} with 3.
                            HTMLString = string.Format(htmlPattern, property.Count);
                            scanReport.HTMLReport.Add(new ReportItem(ResourceMgr.Instance.GetStringValue("JID_Registry"),
                                                reportDescription,
                                                new List<string>(property),
                                                HTMLString,
                                                _getSuggestedCategoriesByType("registry")));
                        }
                    }
                    catch (Exception x)
                    {
                        // Only the message is logged. Lines already added stay in the scratch list
                        // until the next section clears it, and nothing from the failed section is
                        // added to the report.
                        Logger.Instance.Error("TuenupDetailedReport GenerateScanReport Error - " + x.Message, true);
                    }
                    #endregion
                    #region performance - Software Updates
                    try
                    {
                        if (is_VulnerabilityScan)
                        {
                            property.Clear();
                            // Software updates are handled here only for vulnerability scans. A
                            // missing softwareUpdates key throws and skips both of this section's
                            // items.
                            if (scan.GetValue("softwareUpdates").HasValues)
                            {
                                DIM_property.Clear();
                                JArray softwareUpdates = scan.Value<JArray>("softwareUpdates");
                                // The full app list lives under report.scan.softwareUpdates,
                                // outside recommendations. Its "all" array supplies the apps
                                // counted as already up to date.
                                JObject allUpdates = report["scan"]["softwareUpdates"] as JObject;
                                // CommonName of every app recommended for an update. It keeps
                                // those apps out of the found-updated list built below.
                                List<string> AppsFoundUpdated = new List<string>();
                                if (softwareUpdates.HasValues)
                                {
                                    reportName = ResourceMgr.Instance.GetStringValue("JID_TuneupReporter_SoftwateUpd_Recommendations");
                                    reportDescription = ResourceMgr.Instance.GetStringValue("JID_TuneupReporter_SoftwateUpd_Recommendations_desc");
                                    reportNameDIM = ResourceMgr.Instance.GetStringValue("JID_TuneupReporter_SoftwateUpd_Recommendations_FoundUpdated");
                                    reportDescriptionDIM = ResourceMgr.Instance.GetStringValue("JID_TuneupReporter_SoftwateUpd_Recommendations_desc_FoundUpdated");
                                    // Each recommendation gives one line from CommonName,
                                    // currentversion and version as {0}, {1} and {2}. Its
                                    // CommonName is also added as a suggestion tag, so IDs counts
                                    // per app rather than under one section tag.
                                    foreach (JToken optimized in softwareUpdates.Distinct())
                                    {
                                        property.Add(string.Format(ResourceMgr.Instance.GetStringValue("JID_TuneupReporter_SoftwateUpd_Recommendations_property"), (string)optimized["CommonName"], (string)optimized["currentversion"], (string)optimized["version"]));
                                        AppsFoundUpdated.Add(optimized["CommonName"].ToString());
                                        suggestionIDList.Add(optimized["CommonName"].ToString());
                                    }

                                    // Each element of "all" is cast to JObject, and a non-object
                                    // element throws. An app is listed only when installed and
                                    // upToDate are both present and read as true by
                                    // Convert.ToBoolean, which accepts "True" or "False" in any
                                    // case and throws on other text.
                                    foreach (JObject vendor in allUpdates["all"])
                                    {
                                        if (vendor.ContainsKey("installed"))
                                        {
                                            if (Convert.ToBoolean(vendor["installed"].ToString()).Equals(true))
                                            {
                                                if (vendor.ContainsKey("upToDate"))
                                                {
                                                    if (Convert.ToBoolean(vendor["upToDate"].ToString()).Equals(true))
                                                    {

                                                        // The name key is what gets displayed, but exclusion
                                                        // is decided by matching CommonName against the
                                                        // recommended apps.
                                                        string prop = vendor["name"].ToString();
                                                        if (!AppsFoundUpdated.Contains(vendor["CommonName"].ToString()))
                                                        {
                                                            // Each name is wrapped in single quotes. For
                                                            // example, an app named Foo becomes 'Foo'.
                                                            DIM_property.Add(string.Format("'" + prop + "'"));
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }

                                    // Both items are added even when a list is empty, unlike the
                                    // performance sections, which skip reports when nothing was
                                    // found.
                                    scanReport.reports.Add(new ReportItem(reportName, reportDescription,
                                                          new List<string>(property),
                                                          HTMLString,
                                                          _getSuggestedCategoriesByType("softwareUpdates")));
                                    scanReport.reports.Add(new ReportItem(reportNameDIM, reportDescriptionDIM,
                                                        new List<string>(DIM_property),
                                                        HTMLString,
                                                        _getSuggestedCategoriesByType("softwareUpdates")));
                                }
                            }
                            // The counts are taken after both loops. Recommended updates fill the
                            // updates pattern and up-to-date apps fill the found-updated pattern;
                            // for example, 2 recommendations and 5 current apps give 2 and 5.
                            string htmlPattern = ResourceMgr.Instance.GetStringValue("JID_TuneupHtmlReporter_SoftwareUpdates_Scan");
                            HTMLString = string.Format(htmlPattern, property.Count);
                            string htmlPatternDIM = ResourceMgr.Instance.GetStringValue("JID_TuneupHtmlReporter_SoftwareUpdates_Scan_FoundUpdated");
                            HTMLStringDIM = string.Format(htmlPatternDIM, DIM_property.Count);
                            // The name is a literal string here, whereas the other sections take
                            // their names from resources.
                            scanReport.HTMLReport.Add(new ReportItem("Software updates",
                                                            reportDescription,
                                                            new List<string>(property),
                                                            HTMLString,
                                                            _getSuggestedCategoriesByType("softwareUpdates")));

                            // Gets its own summary text. An empty DIM_property list makes this a
                            // good row in the email.
                            scanReport.HTMLReport.Add(new ReportItem("Software found updated",
                                                            reportDescriptionDIM,
                                                            new List<string>(DIM_property),
                                                            HTMLStringDIM,
                                                            _getSuggestedCategoriesByType("softwareUpdates")));
                        }
                    }
                    catch (Exception x)
                    {
                        Logger.Instance.Error("TuenupDetailedReport GenerateScanReport Error - " + x.Message, true);
                    }
                    #endregion

                    #region performance - tasks
                    try
                    {
                        if (!is_VulnerabilityScan)
                        {
                            property.Clear();
                            if (scan.GetValue("tasks").HasValues)
                            {
                                JArray tasks = scan.Value<JArray>("tasks");
                                if (tasks.HasValues)
                                {
                                    reportName = ResourceMgr.Instance.GetStringValue("JID_TuneupReporter_Tasks_Recommendations");
                                    reportDescription = ResourceMgr.Instance.GetStringValue("JID_TuneupReporter_Tasks_Recommendations_desc");
                                    // Each task token is stored as its text. A JSON string gives
                                    // its plain value without quotes, while an object gives
                                    // indented JSON.
                                    foreach (JToken task in tasks)
                                    {
                                        property.Add(task.ToString());
                                    }

                                    if (property.Count > 0)
                                    {
                                        // One ScheduledTasks tag per task line, so IDs reports how
                                        // many tasks were found.
                                        suggestionIDList.AddRange(Enumerable.Repeat("ScheduledTasks", property.Count));
                                        scanReport.reports.Add(new ReportItem(reportName, reportDescription,
                                                           new List<string>(property),
                                                           HTMLString,
                                                           _getSuggestedCategoriesByType("tasks")));
                                    }
                                }
                            }
                            string htmlPattern = ResourceMgr.Instance.GetStringValue("JID_TuneupHtmlReporter_Tasks_Scan");
                            HTMLString = string.Format(htmlPattern, property.Count);
                            scanReport.HTMLReport.Add(new ReportItem(ResourceMgr.Instance.GetStringValue("JID_Tasks"),
                                                reportDescription,
                                                new List<string>(property),
                                                HTMLString,
                                                _getSuggestedCategoriesByType("tasks")));
                        }
                    }
                    catch (Exception x)
                    {
                        Logger.Instance.Error("TuenupDetailedReport GenerateScanReport Error - " + x.Message, true);
                    }
                    #endregion

                    #region performance - browserAddons
                    try
                    {
                        if (!is_VulnerabilityScan)
                        {
                            property.Clear();
                            if (scan.GetValue("browserAddons").HasValues)
                            {
                                JArray vendors = scan.Value<JArray>("browserAddons");
                                if (vendors.HasValues)
                                {
                                    reportName = ResourceMgr.Instance.GetStringValue("JID_TuneupReporter_browserAddons_Recommendations");
                                    reportDescription = ResourceMgr.Instance.GetStringValue("JID_TuneupReporter_browserAddons_Recommendations_desc");
                                    // Each add-on gives a line from ProductName, Browser and
                                    // Status as {0}, {1} and {2}. If any of the three fields is
                                    // missing, ToString on null throws and the whole section is
                                    // dropped.
                                    foreach (JToken optimized in vendors.Distinct())
                                    {
                                        property.Add(string.Format(ResourceMgr.Instance.GetStringValue("JID_TuneupReporter_browserAddons_Recommendations_property"), optimized["ProductName"].ToString(), optimized["Browser"].ToString(), optimized["Status"].ToString()));
                                    }

                                    if (property.Count > 0)
                                    {
                                        // One BrowserAddOns tag per add-on line.
                                        suggestionIDList.AddRange(Enumerable.Repeat("BrowserAddOns", property.Count));
                                        scanReport.reports.Add(new ReportItem(reportName, reportDescription,
                                                            new List<string>(property),
                                                            HTMLString,
                                                            _getSuggestedCategoriesByType("browserAddons")));
                                    }
                                }
                            }
                            string htmlPattern = ResourceMgr.Instance.GetStringValue("JID_TuneupHtmlReporter_BrowserAddOnes_Scan");
                            HTMLString = string.Format(htmlPattern, property.Count);
                            scanReport.HTMLReport.Add(new ReportItem(ResourceMgr.Instance.GetStringValue("JID_BrowserAddOns"),
                                                reportDescription,
                                                new List<string>(property),
                                                HTMLString,
                                                _getSuggestedCategoriesByType("browserAddons")));
                        }

                    }
                    catch (Exception x)
                    {
                        Logger.Instance.Error("TuenupDetailedReport GenerateScanReport Error - " + x.Message, true);
                    }
                    #endregion

                    #region performance - services
                    try
                    {
                        if (!is_VulnerabilityScan)
                        {
                            property.Clear();
                            if (scan.GetValue("services").HasValues)
                            {
                                JArray vendors = scan.Value<JArray>("services");
                                if (vendors.HasValues)
                                {
                                    reportName = ResourceMgr.Instance.GetStringValue("JID_TuneupReporter_Services_Recommendations");
                                    reportDescription = ResourceMgr.Instance.GetStringValue("JID_TuneupReporter_Services_Recommendations_desc");
                                    foreach (JToken optimized in vendors.Distinct())
                                    {
                                        // Each service gives a line from dispname and vendor as
                                        // {0} and {1}. A missing field throws and drops the
                                        // section.
                                        property.Add(string.Format(ResourceMgr.Instance.GetStringValue("JID_TuneupReporter_Services_Recommendations_property"), optimized["dispname"].ToString(), optimized["vendor"].ToString()));
                                    }

                                    if (property.Count > 0)
                                    {
                                        // One Services tag per service line.
                                        suggestionIDList.AddRange(Enumerable.Repeat("Services", property.Count));
                                        scanReport.reports.Add(new ReportItem(reportName, reportDescription,
                                                            new List<string>(property),
                                                            HTMLString,
                                                            _getSuggestedCategoriesByType("services")));
                                    }
                                }
                            }
                            string htmlPattern = ResourceMgr.Instance.GetStringValue("JID_TuneupHtmlReporter_Services_Scan");
                            HTMLString = string.Format(htmlPattern, property.Count);
                            scanReport.HTMLReport.Add(new ReportItem(ResourceMgr.Instance.GetStringValue("JID_Services"),
                                                reportDescription,
                                                new List<string>(property),
                                                HTMLString,
                                                _getSuggestedCategoriesByType("services")));
                        }

                    }
                    catch (Exception x)
                    {
                        Logger.Instance.Error("TuenupDetailedReport GenerateScanReport Error - " + x.Message, true);
                    }
                    #endregion

                    #region performance - startups
                    try
                    {
                        if (!is_VulnerabilityScan)
                        {
                            property.Clear();
                            if (scan.GetValue("startups").HasValues)
                            {
                                JArray startups = scan.Value<JArray>("startups");
                                if (startups.HasValues)
                                {
                                    reportName = ResourceMgr.Instance.GetStringValue("JID_TuneupReporter_Startups_Recommendations");
                                    reportDescription = ResourceMgr.Instance.GetStringValue("JID_TuneupReporter_Startups_Recommendations_desc");
                                    foreach (JToken optimized in startups.Distinct())
                                    {
                                        // Each startup entry gives a line from StartupName and
                                        // Vendor as {0} and {1}.
                                        property.Add(string.Format(ResourceMgr.Instance.GetStringValue("JID_TuneupReporter_Startups_Recommendations_property"), optimized["StartupName"].ToString(), optimized["Vendor"].ToString()));
                                    }

                                    if (property.Count > 0)
                                    {
                                        suggestionIDList.AddRange(Enumerable.Repeat("StartUps", property.Count));
                                        scanReport.reports.Add(new ReportItem(reportName, reportDescription,
                                                           new List<string>(property),
                                                           HTMLString,
                                                           _getSuggestedCategoriesByType("Startups")));
                                    }
                                }
                            }
                            string htmlPattern = ResourceMgr.Instance.GetStringValue("JID_TuneupHtmlReporter_Startups_Scan");
                            HTMLString = string.Format(htmlPattern, property.Count);
                            scanReport.HTMLReport.Add(new ReportItem(ResourceMgr.Instance.GetStringValue("JID_Startups"),
                                                reportDescription,
                                                new List<string>(property),
                                                HTMLString,
                                                _getSuggestedCategoriesByType("Startups")));
                        }

                    }
                    catch (Exception x)
                    {
                        Logger.Instance.Error("TuenupDetailedReport GenerateScanReport Error - " + x.Message, true);
                    }
                    #endregion

                    #region performance - networkingFixes
                    try
                    {
                        if (!is_VulnerabilityScan)
                        {
                            property.Clear();
                            if (scan.GetValue("networkingFixes").HasValues)
                            {
                                JArray networkingFixes = scan.Value<JArray>("networkingFixes");
                                if (networkingFixes.HasValues)
                                {
                                    reportName = ResourceMgr.Instance.GetStringValue("JID_TuneupReporter_Networking_Recommendations");
                                    reportDescription = ResourceMgr.Instance.GetStringValue("JID_TuneupReporter_Networking_Recommendations_desc");
                                    foreach (JToken optimized in networkingFixes.Distinct())
                                    {
                                        // Builds one line per networking entry: the type, then
                                        // every key and value of its recommendation object. For
                                        // example, type tcp with {"a":"1","b":"2"} gives
                                        // "Protocol: tcp ; a : 1 ; b : 2 ; ".
                                        string protocol = "Protocol: " + optimized["type"]?.ToString() + " ; ";
                                        // A missing recommendation yields null and the foreach
                                        // throws, and a non-object value fails the conversion.
                                        // Either way the networking section is dropped.
                                        foreach (KeyValuePair<string, JToken> kVal in optimized.Value<JObject>("recommendation"))
                                        {
                                            protocol += kVal.Key.ToString() + " : " + kVal.Value.ToString() + " ; ";
                                        }
                                        property.Add(protocol);
                                    }

                                    if (property.Count > 0)
                                    {
                                        // One NetworkFixes tag per networking line.
                                        suggestionIDList.AddRange(Enumerable.Repeat("NetworkFixes", property.Count));
                                        scanReport.reports.Add(new ReportItem(reportName, reportDescription,
                                                           new List<string>(property),
                                                           HTMLString,
                                                           _getSuggestedCategoriesByType("networkingFixes")));
                                    }
                                }
                            }
                            string htmlPattern = ResourceMgr.Instance.GetStringValue("JID_TuneupHtmlReporter_Networking_Scan");
                            HTMLString = string.Format(htmlPattern, property.Count);
                            scanReport.HTMLReport.Add(new ReportItem(ResourceMgr.Instance.GetStringValue("JID_Networking"),
                                                reportDescription,
                                                new List<string>(property),
                                                HTMLString,
                                                _getSuggestedCategoriesByType("networkingFixes")));
                        }

                    }
                    catch (Exception x)
                    {
                        Logger.Instance.Error("TuenupDetailedReport GenerateScanReport Error - " + x.Message, true);
                    }
                    #endregion

                    #region performance - performanceFixes

                    try
                    {
                        if (!is_VulnerabilityScan)
                        {
                            property.Clear();
                            if (scan.GetValue("performanceFixes").HasValues)
                            {
                                JArray performanceFixes = scan.Value<JArray>("performanceFixes");
                                if (performanceFixes.HasValues)
                                {
                                    reportName = ResourceMgr.Instance.GetStringValue("JID_TuneupReporter_Performance_Recommendations");
                                    reportDescription = ResourceMgr.Instance.GetStringValue("JID_TuneupReporter_Performance_Recommendations_desc");
                                    foreach (JToken optimized in performanceFixes.Distinct())
                                    {
                                        // Each performance entry gives a line from type and
                                        // recommendation as {0} and {1}. If recommendation is an
                                        // object, its JSON text is inserted.
                                        property.Add(string.Format(ResourceMgr.Instance.GetStringValue("JID_TuneupReporter_Performance_Recommendations_property"), optimized["type"].ToString(), optimized["recommendation"].ToString()));
                                    }

                                    if (property.Count > 0)
                                    {
                                        suggestionIDList.AddRange(Enumerable.Repeat("PerformanceFixes", property.Count));
                                        // Here the summary is computed before the reports item, so
                                        // that item carries this section's own count text. The
                                        // same text is recomputed below for the HTMLReport item.
                                        string htmlPattern = ResourceMgr.Instance.GetStringValue("JID_TuneupHtmlReporter_Performance_Scan");
                                        HTMLString = string.Format(htmlPattern, property.Count);
                                        scanReport.reports.Add(new ReportItem(reportName, reportDescription,
                                                           new List<string>(property),
                                                           HTMLString,
                                                           _getSuggestedCategoriesByType("performanceFixes")));
                                    }
                                }
                            }
                            // Recomputed outside the branch so the HTMLReport row exists even with
                            // zero lines; the count is then 0.
                            string htmlPatternTOT = ResourceMgr.Instance.GetStringValue("JID_TuneupHtmlReporter_Performance_Scan");
                            HTMLString = string.Format(htmlPatternTOT, property.Count);
                            scanReport.HTMLReport.Add(new ReportItem(ResourceMgr.Instance.GetStringValue("JID_TuneupCategoryPerformance"),
                                                reportDescription,
                                                new List<string>(property),
                                                HTMLString,
                                                _getSuggestedCategoriesByType("performanceFixes")));
                        }


                    }
                    catch (Exception x)
                    {
                        Logger.Instance.Error("TuenupDetailedReport GenerateScanReport Error - " + x.Message, true);
                    }
                    #endregion
                }
                #endregion
                #region mode = clean
                else
                {
                    // Clean sections read objects directly under report.clean. If clean is not an
                    // object, this is null and each section throws inside its own catch.
                    JObject clean = report[mode] as JObject;


                    #region performance - performanceFixes

                    try
                    {
                        if (!is_VulnerabilityScan)
                        {
                            property.Clear();
                            if (clean.GetValue("performanceFixes").HasValues)
                            {
                                JObject performanceFixes = clean.Value<JObject>("performanceFixes");
                                if (performanceFixes.HasValues)
                                {
                                    // applied is a count, not a list. A missing applied yields 0.
                                    // For example, applied 4 gives one line, four PerformanceFixes
                                    // tags and a summary built from 4.
                                    int lngth = performanceFixes.Value<int>("applied");
                                    if (!string.IsNullOrEmpty(lngth.ToString()))
                                    {
                                        // Only a positive count adds a line, a reports item and
                                        // tags. The HTMLReport item below is added even at 0, with
                                        // an empty Properties list.
                                        if (performanceFixes.Value<int>("applied") > 0)
                                        {
                                            reportName = ResourceMgr.Instance.GetStringValue("JID_TuneupReporter_Performance_Optimizations");
                                            reportDescription = ResourceMgr.Instance.GetStringValue("JID_TuneupReporter_Performance_Optimizations_desc");
                                            reportDescriptionDIM = ResourceMgr.Instance.GetValue("JID_NumberOfPerformanceFixes");
                                            // The resource pattern receives the applied count as
                                            // {0}.
                                            property.Add(string.Format(reportDescriptionDIM, performanceFixes.Value<int>("applied").ToString()));
                                            // Repeats the tag once per applied change, so IDs
                                            // counts changes rather than sections. This branch
                                            // only runs for counts above zero.
                                            suggestionIDList.AddRange(Enumerable.Repeat("PerformanceFixes", performanceFixes.Value<int>("applied")));
                                            scanReport.reports.Add(new ReportItem(reportName, reportDescription,
                                                               new List<string>(property),
                                                               HTMLString,
                                                               _getSuggestedCategoriesByType("performanceFixes")));
                                        }
                                        // The HTMLReport summary receives the applied count as
                                        // {0}, even when it is 0.
                                        string htmlPattern = ResourceMgr.Instance.GetStringValue("JID_TuneupHtmlReporter_Performance_Clean");
                                        HTMLString = string.Format(htmlPattern, performanceFixes.Value<int>("applied").ToString());
                                        scanReport.HTMLReport.Add(new ReportItem(ResourceMgr.Instance.GetStringValue("JID_TuneupCategoryPerformance"),
                                                       reportDescription,
                                                       new List<string>(property),
                                                       HTMLString,
                                                       _getSuggestedCategoriesByType("performanceFixes")));
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception x)
                    {
                        Logger.Instance.Error("TuenupDetailedReport GenerateScanReport Error - " + x.Message, true);
                    }
                    #endregion
                    #region performance - junkFiles
                    try
                    {
                        if (!is_VulnerabilityScan)
                        {
                            property.Clear();
                            if (clean.GetValue("junkFiles").HasValues)
                            {
                                JObject junkFiles = clean.Value<JObject>("junkFiles");
                                if (junkFiles.HasValues)
                                {
                                    reportName = ResourceMgr.Instance.GetStringValue("JID_TuneupReporter_JunkFiles_Optimizations");
                                    reportDescription = ResourceMgr.Instance.GetStringValue("JID_TuneupReporter_JunkFiles_Optimizations_desc");

                                    // Reads the summary sub-object. If summary is missing, it is
                                    // null and the next line throws, dropping the junk-files
                                    // section.
                                    JObject summary = junkFiles.Value<JObject>("summary");
                                    if (summary.Value<int>("numberDeleted") > 0)
                                    {
                                        // Adds a single JunkFiles tag per clean, however many
                                        // files were deleted.
                                        suggestionIDList.Add("JunkFiles");
                                        // The line takes numberDeleted as {0} and mbDeleted as
                                        // {1}; both are read as int.
                                        property.Add(string.Format(ResourceMgr.Instance.GetStringValue("JID_TuneupReporter_JunkFiles_Optimizations_property"), summary.Value<int>("numberDeleted").ToString(), summary.Value<int>("mbDeleted")));
                                        string htmlPattern = ResourceMgr.Instance.GetStringValue("JID_TuneupHtmlReporter_JunkFiles_Clean");
                                        HTMLString = string.Format(htmlPattern, summary.Value<int>("numberDeleted").ToString(), summary.Value<int>("mbDeleted"));
                                        scanReport.reports.Add(new ReportItem(reportName, reportDescription,
                                                             new List<string>(property),
                                                             HTMLString,
                                                             _getSuggestedCategoriesByType("junkFiles")));

                                    }
                                    // Added even when nothing was deleted; Properties is then
                                    // empty, so the email shows a good row.
                                    string htmlPatternTOT = ResourceMgr.Instance.GetStringValue("JID_TuneupHtmlReporter_JunkFiles_Clean");
                                    HTMLString = string.Format(htmlPatternTOT, summary.Value<int>("numberDeleted").ToString(), summary.Value<int>("mbDeleted"));
                                    scanReport.HTMLReport.Add(new ReportItem(ResourceMgr.Instance.GetStringValue("JID_JunkFiles"),
                                                        reportDescription,
                                                        new List<string>(property),
                                                        HTMLString,
                                                        _getSuggestedCategoriesByType("junkFiles")));


                                }
                            }
                        }

                    }
                    catch (Exception x)
                    {
                        Logger.Instance.Error("TuenupDetailedReport GenerateScanReport Error - " + x.Message, true);
                    }
                    #endregion

                    #region performance - drivers
                    try
                    {
                        if (!is_VulnerabilityScan)
                        {
                            property.Clear();
                            // The clean object's key is "drives", and the same key is used for the
                            // category lookup.
                            if (clean.GetValue("drives").HasValues)
                            {
                                JObject drives = clean.Value<JObject>("drives");
                                if (drives.HasValues)
                                {
                                    reportName = ResourceMgr.Instance.GetStringValue("JID_TuneupReporter_Drives_Optimizations");
                                    reportDescription = ResourceMgr.Instance.GetStringValue("JID_TuneupReporter_Drives_Optimizations_desc");

                                    // The per-drive pattern takes the drive, the number of
                                    // fragmented items and their size in MB as {0}, {1} and {2}.
                                    reportDescriptionDIM = ResourceMgr.Instance.GetValue("JID_TuneupDriversFixedReport");
                                    // Sizes are summed as long and item counts as int across
                                    // drives. For example, drives with 10 items/200 MB and 5
                                    // items/50 MB give totalFixed 15 and total 250.
                                    long total = 0;
                                    int totalFixed = 0;
                                    // A missing defraged array throws here and drops the section.
                                    foreach (JToken defraged in drives["defraged"])
                                    {
                                        property.Add(string.Format(reportDescriptionDIM, defraged["Drive"].ToString(), defraged["NumFragmentedItems"].ToString(), defraged["SizeOfFragmentedItemsMB"]));
                                        // Parsing the token text accepts only plain integers; text
                                        // such as 12.5 makes Parse throw and drops the section.
                                        total += long.Parse(defraged["SizeOfFragmentedItemsMB"].ToString());
                                        totalFixed += int.Parse(defraged["NumFragmentedItems"].ToString());
                                    }

                                    if (property.Count > 0)
                                    {
                                        // A single Drives tag per clean, however many drives were
                                        // listed.
                                        suggestionIDList.Add("Drives");
                                        scanReport.reports.Add(new ReportItem(reportName, reportDescription,
                                                           new List<string>(property),
                                                            HTMLString,
                                                           _getSuggestedCategoriesByType("drives")));
                                    }
                                    string htmlPattern = ResourceMgr.Instance.GetStringValue("JID_TuneupHtmlReporter_Drives_Clean");
                                    // The summary takes the total item count as {0} and the total
                                    // MB as {1}.
                                    HTMLString = string.Format(htmlPattern, totalFixed.ToString(), total);
                                    scanReport.HTMLReport.Add(new ReportItem(ResourceMgr.Instance.GetStringValue("JID_Drives"),
                                                       reportDescription,
                                                       new List<string>(property),
                                                       HTMLString,
                                                       _getSuggestedCategoriesByType("drives")));
                                }
                            }
                        }

                    }
                    catch (Exception x)
                    {
                        Logger.Instance.Error("TuenupDetailedReport GenerateScanReport Error - " + x.Message, true);
                    }
                    #endregion

                    #region performance - registryFixes
                    try
                    {
                        if (!is_VulnerabilityScan)
                        {
                            property.Clear();
                            if (clean.GetValue("registryFixes").HasValues)
                            {
                                JObject registryFixes = clean.Value<JObject>("registryFixes");
                                if (registryFixes.HasValues)
                                {
                                    // A missing applied yields 0, and as with performance fixes,
                                    // only a positive count adds a line, a reports item and tags.
                                    int lngth = registryFixes.Value<int>("applied");
                                    if (!string.IsNullOrEmpty(lngth.ToString()))
                                    {
                                        if (registryFixes.Value<int>("applied") > 0)
                                        {
                                            reportName = ResourceMgr.Instance.GetStringValue("JID_TuneupReporter_Registry_Optimizations");
                                            reportDescription = ResourceMgr.Instance.GetStringValue("JID_TuneupReporter_Registry_Optimizations_desc");
                                            reportDescriptionDIM = ResourceMgr.Instance.GetValue("JID_NumberOfRegistryFixes");
                                            property.Add(string.Format(reportDescriptionDIM, registryFixes.Value<int>("applied").ToString()));
                                            // Uses the same Registry tag as the scan-mode registry
                                            // section, so IDs names registry work the same way in
                                            // either mode, counted once per applied change.
                                            suggestionIDList.AddRange(Enumerable.Repeat("Registry", registryFixes.Value<int>("applied")));
                                            scanReport.reports.Add(new ReportItem(reportName, reportDescription,
                                                               new List<string>(property),
                                                                HTMLString,
                                                               _getSuggestedCategoriesByType("registryFixes")));
                                        }
                                        // The HTMLReport summary receives the applied count as
                                        // {0}, including 0.
                                        string htmlPattern = ResourceMgr.Instance.GetStringValue("JID_TuneupHtmlReporter_Registry_Clean");
                                        HTMLString = string.Format(htmlPattern, registryFixes.Value<int>("applied").ToString());
                                        scanReport.HTMLReport.Add(new ReportItem(ResourceMgr.Instance.GetValue("JID_Registry"),
                                                       reportDescription,
                                                       new List<string>(property),
                                                       HTMLString,
                                                       _getSuggestedCategoriesByType("registryFixes")));
                                    }
                                }
                            }
                        }

                    }
                    catch (Exception x)
                    {
                        Logger.Instance.Error("TuenupDetailedReport GenerateScanReport Error - " + x.Message, true);
                    }
                    #endregion



                    #region performance - Software Updates
                    try
                    {

                        if (is_VulnerabilityScan)
                        {
                            property.Clear();
                            // Both lists are cleared before the presence check, so the counts in
                            // the HTMLReport items are 0 when softwareUpdates has no values.
                            DIM_property.Clear();
                            if (clean.GetValue("softwareUpdates").HasValues)
                            {
                                JObject softwareUpdates = clean.Value<JObject>("softwareUpdates");
                                if (softwareUpdates.HasValues)
                                {
                                    reportName = ResourceMgr.Instance.GetStringValue("JID_TuneupReporter_SoftwareUpdates_Fixes");
                                    reportNameDIM = ResourceMgr.Instance.GetStringValue("JID_TuneupReporter_SoftwareUpdates_Fixes_FoundUpdated");
                                    reportDescription = ResourceMgr.Instance.GetStringValue("JID_TuneupReporter_SoftwareUpdates_Fixes_desc");
                                    reportDescriptionDIM = ResourceMgr.Instance.GetStringValue("JID_TuneupReporter_SoftwareUpdates_Fixes_desc_FoundUpdated");

                                    // The up-to-date list still comes from report.scan even in
                                    // clean mode. If the report has no scan object, indexing null
                                    // throws and drops this section.
                                    JObject allUpdates = report["scan"]["softwareUpdates"] as JObject;
                                    List<string> AppsFoundUpdated = new List<string>();
                                    // Each applied update gives a line from appName, fromVer and
                                    // toVer as {0}, {1} and {2}, and it adds appName both as a
                                    // suggestion tag and to the exclusion list.
                                    foreach (JToken optimized in softwareUpdates["applied"])
                                    {
                                        property.Add(string.Format(ResourceMgr.Instance.GetStringValue("JID_TuneupReporter_SoftwareUpdates_Fixes_properties"), optimized["appName"].ToString(), optimized["fromVer"].ToString(), optimized["toVer"].ToString()));
                                        suggestionIDList.Add(optimized["appName"].ToString());
                                        AppsFoundUpdated.Add(optimized["appName"].ToString());
                                    }

                                    // Applies the same filter as in scan mode: installed and
                                    // upToDate must both read true, and the CommonName must not be
                                    // among the updated apps' appName values.
                                    foreach (JObject vendor in allUpdates["all"])
                                    {
                                        if (vendor.ContainsKey("installed"))
                                        {
                                            if (Convert.ToBoolean(vendor["installed"].ToString()).Equals(true))
                                            {
                                                if (vendor.ContainsKey("upToDate"))
                                                {
                                                    if (Convert.ToBoolean(vendor["upToDate"].ToString()).Equals(true))
                                                    {
                                                        string prop = vendor["name"].ToString();
                                                        if (!AppsFoundUpdated.Contains(vendor["CommonName"].ToString()))
                                                        {
                                                            DIM_property.Add("'" + prop + "'");
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }

                                    // As in scan mode, both reports items are added even when
                                    // either list is empty.
                                    scanReport.reports.Add(new ReportItem(reportName, reportDescription,
                                                          new List<string>(property),
                                                          HTMLString,
                                                          _getSuggestedCategoriesByType("softwareUpdates")));
                                    scanReport.reports.Add(new ReportItem(reportNameDIM, reportDescriptionDIM,
                                                       new List<string>(DIM_property),
                                                       HTMLString,
                                                       _getSuggestedCategoriesByType("softwareUpdates")));
                                }
                            }
                            // The counts are taken after the loops: updated apps for one pattern,
                            // already-current apps for the other.
                            string htmlPattern = ResourceMgr.Instance.GetStringValue("JID_TuneupHtmlReporter_SoftwareUpdates_Clean");
                            HTMLString = string.Format(htmlPattern, property.Count);
                            string htmlPatternDIM = ResourceMgr.Instance.GetStringValue("JID_TuneupHtmlReporter_SoftwareUpdates_Clean_FoundUpdated");
                            HTMLStringDIM = string.Format(htmlPatternDIM, DIM_property.Count);
                            scanReport.HTMLReport.Add(new ReportItem("Software updates",
                                                              reportDescription,
                                                              new List<string>(property),
                                                              HTMLString,
                                                              _getSuggestedCategoriesByType("softwareUpdates")));

                            scanReport.HTMLReport.Add(new ReportItem("Software found updated",
                                                              reportDescriptionDIM,
                                                              new List<string>(DIM_property),
                                                              HTMLStringDIM,
                                                              _getSuggestedCategoriesByType("softwareUpdates")));
                        }


                    }
                    catch (Exception x)
                    {
                        Logger.Instance.Error("TuenupDetailedReport GenerateScanReport Error - " + x.Message, true);
                    }
                    #endregion

                    #region performance - tasks
                    try
                    {
                        if (!is_VulnerabilityScan)
                        {
                            property.Clear();
                            if (clean.GetValue("tasks").HasValues)
                            {
                                JObject tasks = clean.Value<JObject>("tasks");
                                if (tasks.HasValues)
                                {
                                    reportName = ResourceMgr.Instance.GetStringValue("JID_TuneupReporter_Tasks_Fixes");
                                    reportDescription = ResourceMgr.Instance.GetStringValue("JID_TuneupReporter_Tasks_Fixes_desc");
                                    // Each entry in tasks.removed is stored as its text. A missing
                                    // removed array throws and drops the section.
                                    foreach (JToken optimized in tasks["removed"])
                                    {
                                        property.Add(optimized.ToString());
                                    }
                                    if (property.Count > 0)
                                    {
                                        // One ScheduledTasks tag per removed task.
                                        suggestionIDList.AddRange(Enumerable.Repeat("ScheduledTasks", property.Count));
                                        scanReport.reports.Add(new ReportItem(reportName, reportDescription,
                                                           new List<string>(property),
                                                           HTMLString,
                                                           _getSuggestedCategoriesByType("tasks")));
                                    }
                                }
                            }
                            string htmlPattern = ResourceMgr.Instance.GetStringValue("JID_TuneupHtmlReporter_Tasks_Clean");
                            HTMLString = string.Format(htmlPattern, property.Count);
                            scanReport.HTMLReport.Add(new ReportItem(ResourceMgr.Instance.GetStringValue("JID_Tasks"),
                                                reportDescription,
                                                new List<string>(property),
                                                HTMLString,
                                                _getSuggestedCategoriesByType("tasks")));

                        }
                    }
                    catch (Exception x)
                    {
                        Logger.Instance.Error("TuenupDetailedReport GenerateScanReport Error - " + x.Message, true);
                    }
                    #endregion

                    #region performance - browserAddons
                    try
                    {
                        if (!is_VulnerabilityScan)
                        {
                            property.Clear();
                            if (clean.GetValue("browserAddons").HasValues)
                            {
                                JObject browserAddons = clean.Value<JObject>("browserAddons");
                                if (browserAddons.HasValues)
                                {
                                    reportName = ResourceMgr.Instance.GetStringValue("JID_TuneupReporter_BrowsersAddOns_Fixes");
                                    reportDescription = ResourceMgr.Instance.GetStringValue("JID_TuneupReporter_BrowsersAddOns_Fixes_desc");
                                    // Each removed add-on gives a line from ProductName and
                                    // Browser as {0} and {1}.
                                    foreach (JToken optimized in browserAddons["removed"])
                                    {
                                        property.Add(string.Format(ResourceMgr.Instance.GetStringValue("JID_TuneupReporter_BrowsersAddOns_Fixes_properties"), optimized["ProductName"].ToString(), optimized["Browser"].ToString()));
                                    }
                                    if (property.Count > 0)
                                    {
                                        suggestionIDList.AddRange(Enumerable.Repeat("BrowserAddOns", property.Count));
                                        scanReport.reports.Add(new ReportItem(reportName, reportDescription,
                                                           new List<string>(property),
                                                           HTMLString,
                                                           _getSuggestedCategoriesByType("browserAddons")));
                                    }
                                }
                            }
                            string htmlPattern = ResourceMgr.Instance.GetStringValue("JID_TuneupHtmlReporter_BrowserAddOnes_Clean");
                            HTMLString = string.Format(htmlPattern, property.Count);
                            scanReport.HTMLReport.Add(new ReportItem(ResourceMgr.Instance.GetStringValue("JID_BrowserAddOns"),
                                                reportDescription,
                                                new List<string>(property),
                                                HTMLString,
                                                _getSuggestedCategoriesByType("browserAddons")));
                        }


                    }
                    catch (Exception x)
                    {
                        Logger.Instance.Error("TuenupDetailedReport GenerateScanReport Error - " + x.Message, true);
                    }
                    #endregion

                    #region performance - services
                    try
                    {
                        if (!is_VulnerabilityScan)
                        {
                            property.Clear();
                            if (clean.GetValue("services").HasValues)
                            {
                                JObject services = clean.Value<JObject>("services");
                                if (services.HasValues)
                                {
                                    reportName = ResourceMgr.Instance.GetStringValue("JID_TuneupReporter_Services_Fixes");
                                    reportDescription = ResourceMgr.Instance.GetStringValue("JID_TuneupReporter_Services_Fixes_desc");
                                    // Each entry in services.optimized is stored as its text.
                                    foreach (JToken optimized in services["optimized"])
                                    {
                                        property.Add(optimized.ToString());
                                    }
                                    if (property.Count > 0)
                                    {
                                        suggestionIDList.AddRange(Enumerable.Repeat("Services", property.Count));
                                        scanReport.reports.Add(new ReportItem(reportName, reportDescription,
                                                           new List<string>(property),
                                                           HTMLString,
                                                           _getSuggestedCategoriesByType("services")));
                                    }
                                }
                            }
                            string htmlPattern = ResourceMgr.Instance.GetStringValue("JID_TuneupHtmlReporter_Services_Clean");
                            HTMLString = string.Format(htmlPattern, property.Count);
                            scanReport.HTMLReport.Add(new ReportItem(ResourceMgr.Instance.GetStringValue("JID_Services"),
                                                reportDescription,
                                                new List<string>(property),
                                                HTMLString,
                                                _getSuggestedCategoriesByType("services")));
                        }

                    }
                    catch (Exception x)
                    {
                        Logger.Instance.Error("TuenupDetailedReport GenerateScanReport Error - " + x.Message, true);
                    }
                    #endregion

                    #region performance - startups
                    try
                    {
                        if (!is_VulnerabilityScan)
                        {
                            property.Clear();
                            if (clean.GetValue("startups").HasValues)
                            {
                                JObject startups = clean.Value<JObject>("startups");
                                if (startups.HasValues)
                                {
                                    reportName = ResourceMgr.Instance.GetStringValue("JID_TuneupReporter_Startup_Fixes");
                                    reportDescription = ResourceMgr.Instance.GetStringValue("JID_TuneupReporter_Startup_Fixes_desc");
                                    // Startup names come from the names array; each becomes one
                                    // line and one StartUps tag.
                                    foreach (JToken optimized in startups["names"])
                                    {
                                        property.Add(optimized.ToString());
                                    }
                                    if (property.Count > 0)
                                    {
                                        suggestionIDList.AddRange(Enumerable.Repeat("StartUps", property.Count));
                                        scanReport.reports.Add(new ReportItem(reportName, reportDescription,
                                                           new List<string>(property),
                                                           HTMLString,
                                                           _getSuggestedCategoriesByType("startups")));
                                    }
                                }
                            }
                            string htmlPattern = ResourceMgr.Instance.GetStringValue("JID_TuneupHtmlReporter_Startups_Clean");
                            HTMLString = string.Format(htmlPattern, property.Count);
                            scanReport.HTMLReport.Add(new ReportItem(ResourceMgr.Instance.GetStringValue("JID_Startups"),
                                                reportDescription,
                                                new List<string>(property),
                                                HTMLString,
                                                _getSuggestedCategoriesByType("startups")));
                        }

                    }
                    catch (Exception x)
                    {
                        Logger.Instance.Error("TuenupDetailedReport GenerateScanReport Error - " + x.Message, true);
                    }
                    #endregion

                }
                #endregion
            }
            catch (Exception x)
            {
                // Catches failures outside the sections, such as parsing the report or loading
                // suggestedCategories. Items added before the failure are kept, and IDs is still
                // computed below.
                Logger.Instance.Error("Error - " + x.Message, false);
            }
            try
            {
                // Groups identical tags in the order each first appears, with case-sensitive
                // matching. For example, StartUps, Services, StartUps gives StartUps 2 then
                // Services 1.
                scanReport.IDs = suggestionIDList.GroupBy(x => x)
                            .Select(g =>
                               new TuneupItemID
                               {
                                   name = g.Key,
                                   count = g.Count()
                               })
                            .ToList();
            }
            catch (Exception x)
            {
                Logger.Instance.Error("TuenupDetailedReport GenerateScanReport Error during grouping- " + x.Message, true);
            }
            // Always returns a report object, possibly empty, never null.
            return scanReport;

        }

        /// <summary>
        /// Builds one two-cell table row: a warning icon, then the description. The description is
        /// inserted as-is without HTML encoding, so any markup in names or resource text becomes
        /// part of the email. If an error occurs, whatever had been appended is returned.
        /// </summary>
        private static StringBuilder _WarningTR(string description)
        {
            StringBuilder htmlCodeTRs = new StringBuilder("");
            try
            {
                // The top border separates rows when several are concatenated into one
                // placeholder.
                htmlCodeTRs.Append("<tr style=\"border-top: solid 1px #e7e7e8\">");

                htmlCodeTRs.Append("<td width=\"30\" align=\"left\" valign=\"top\" style=\"text-align:left; padding:3px 0px 3px 10px; font-weight:normal;font-family:Helvetica,Tahoma,Arial,sans-serif; color:#646569; line-height:20px; font-size:8px; background-color:#ffffff;\">");
                htmlCodeTRs.Append("<img src=\"https://images.example/uploads/1550010750.png\" alt=\"Warning\" width=\"28\" height =\"28\" style=\"max-height:28px; outline:none; text-decoration:none; border-width:0px; border-style:solid; margin:0;\" border =\"0\"/>");
                htmlCodeTRs.Append("</td>");

                // The description is concatenated straight into the cell, so callers must pass
                // text that is already HTML.
                htmlCodeTRs.Append("<td width=\"\" align=\"left\" valign=\"middle\" style=\"text-align: left; padding:4px 10px 3px 10px; font-weight:normal;font-family:Helvetica,Tahoma,Arial,sans-serif; color: #646569; line-height:18px; font-size:15px; background-color: #ffffff;\"word-break:break-word>" + description + "</td>");



                htmlCodeTRs.Append("</tr>");
            }
            catch (Exception x)
            {
                Logger.Instance.Error("_WarningTR Error - " + x.Message, false);
            }
            return htmlCodeTRs;
        }



        /// <summary>
        /// Builds a row with the same layout as _WarningTR but with the good icon and middle
        /// alignment. The description is padded with spaces and followed by an empty span.
        /// </summary>
        private static StringBuilder _GoodTR(string description)
        {
            StringBuilder htmlCodeTRs = new StringBuilder("");
            try
            {
                htmlCodeTRs.Append("<tr style=\"border-top: solid 1px #e7e7e8\">");

                htmlCodeTRs.Append("<td width=\"30\" align=\"left\" valign=\"middle\" style=\"text-align:left; padding:3px 0px 3px 10px; font-weight:normal;font-family:Helvetica,Tahoma,Arial,sans-serif; color:#646569; line-height:20px; font-size:8px; background-color:#ffffff;\">");
                htmlCodeTRs.Append("<img src=\"https://images.example/uploads/1550010013.png\" alt =\"Good\" width=\"28\" height =\"28\" style=\"max-height:28px; outline:none; text-decoration:none; border-width:0px; border-style:solid; margin:0;\" border =\"0\"/>");
                htmlCodeTRs.Append("</td>");

                htmlCodeTRs.Append("<td width=\"\" align=\"left\" valign=\"middle\" style=\"text-align: left; padding:4px 10px 3px 10px; font-weight:normal;font-family:Helvetica,Tahoma,Arial,sans-serif; color: #646569; line-height:18px; font-size:15px; background-color: #ffffff;\"word-break:break-word> " + description + " <span style = \"color:#000000;\"></span></td>");
                htmlCodeTRs.Append("</tr>");
            }
            catch (Exception x)
            {
                Logger.Instance.Error("_GoodTR Error - " + x.Message, false);
            }
            return htmlCodeTRs;
        }
        /// <summary>
        /// Reads the installed language's tune-up-report.html, deserializes the first entry of
        /// report as a TuneupScanReport, fills placeholders, and then builds three row blocks. On
        /// error it returns the template as filled so far, or an empty string if reading failed.
        /// subject stays empty if the failure came before it is set.
        /// </summary>
        public static string CreateEmailReportFromTemplate(SuiteTypeTag suiteTag, string name, List<string> report, DateTime startTime, DateTime endTime, out string subject)
        {
            subject = string.Empty;
            string lowerBody = string.Empty;
            try
            {
                // The template path is the tuneup folder, then the installed language, then the
                // fixed file name, so each language needs its own copy of the template.
                string tuneupScanReportPath = System.IO.Path.Combine(Directories.GetTuneupFolder(), LangHelper.GetInstalledLanguge(), "tune-up-report.html");
                // The file's encoding is detected first, so localized templates are read with
                // their own encoding rather than a default.
                System.Text.Encoding fileEncoding = CommonHelper.GetFileEncoding(tuneupScanReportPath);
                lowerBody = System.IO.File.ReadAllText(tuneupScanReportPath, fileEncoding);


                // Only the first string is used. An empty list makes ElementAt throw, and the
                // method then returns the unfilled template with an empty subject.
                TuneupScanReport TuneupReporter = NewtonsoftHelper.DeserializeObject<TuneupScanReport>(report.ElementAt(0), true, false);
                // Scan mode gets the scan prefix and every other mode gets the clean prefix; the
                // subject and mode text below follow the same two-way choice.
                string prefix = TuneupScanMode.Scan == TuneupReporter.Mode ? ResourceMgr.Instance.GetStringValue( "JID_TuneupScanPrefixReport") : ResourceMgr.Instance.GetStringValue("JID_TuneupCleanPrefixReport");
                string _subject = SuiteTypeMgr.Instance.GetSuiteTypeDescriptionByTag(suiteTag);
                subject = TuneupReporter.Mode == TuneupScanMode.Scan ? ResourceMgr.Instance.GetStringValue("JID_TuneupScanEmailReportSubject") : ResourceMgr.Instance.GetStringValue("JID_TuneupCleanEmailReportSubject");
                string mode = TuneupReporter.Mode == TuneupScanMode.Scan ? ResourceMgr.Instance.GetStringValue("JID_TuneupScanMode") : ResourceMgr.Instance.GetStringValue("JID_TuneupCleanMode");
                string suite = _subject;
                // Replace swaps every occurrence of each token, and a token missing from the
                // template is simply skipped. The order matters when a value contains a later
                // token: a name containing {suite} would be replaced again on the next step.
                lowerBody = lowerBody.Replace("{logo_img}", URLs.remoteLogo);
                lowerBody = lowerBody.Replace("{logo_url}", URLs.remoteLogoUrl);
                lowerBody = lowerBody.Replace("{logo_alt}", OMCommon.GetBrandName(suiteTag));
                lowerBody = lowerBody.Replace("{Prefix}", prefix);
                lowerBody = lowerBody.Replace("{Firstname}", name);
                lowerBody = lowerBody.Replace("{suite}", suite);
                lowerBody = lowerBody.Replace("{computername}", Environment.MachineName);
                // Both times use DateTime.ToString with the current culture's default format.
                lowerBody = lowerBody.Replace("{START_TIME}", startTime.ToString());
                lowerBody = lowerBody.Replace("{END_TIME}", endTime.ToString());
                lowerBody = lowerBody.Replace("{mode}", mode);


                #region perfomrnce list TRs
                // Selects this category's HTMLReport items. Each becomes a warning row with name
                // and summary when it has properties, otherwise a good row. For example, Registry
                // with three lines gives a warning row reading Registry, a dash, then its summary
                // text.
                List<ReportItem> performancecategoryochecks = TuneupReporter.DetailedReport.HTMLReport.Where(x => x.CateroyID.Equals(ScanCategory.PERFORMANCE)).ToList();
                if (performancecategoryochecks.Count > 0)
                {
                    string performancecategory = string.Empty;
                    foreach (ReportItem section in performancecategoryochecks)
                    {

                        if (section.Properties.Count > 0)
                        {
                            // The name and summary are passed as format arguments, so braces
                            // inside them are not parsed as placeholders.
                            performancecategory += _WarningTR(string.Format("{0} - {1}", section.Name, section.HtmlPattern)).ToString();
                        }
                        else
                        {
                            // Empty Properties means nothing was found in scan mode or nothing was
                            // done in clean mode, so the trailing text depends on the mode.
                            performancecategory += _GoodTR(section.Name + " - " + (TuneupReporter.Mode == TuneupScanMode.Scan ? ResourceMgr.Instance.GetStringValue("JID_TuneupHtmlReporter_NoIssuesDetected").ToString() : ResourceMgr.Instance.GetStringValue("JID_TuneupHtmlReporter_NoActionTaken").ToString())).ToString();
                        }

                    }

                    lowerBody = lowerBody.Replace("{performanceTRs}", performancecategory.ToString());
                }
                else
                {
                    // When no item falls in this category, a single good row with a generic
                    // no-issues text fills the placeholder, so the block is never left empty.
                    lowerBody = lowerBody.Replace("{performanceTRs}", _GoodTR(ResourceMgr.Instance.GetStringValue("JID_NoIssuesDetected")).ToString());
                }
                #endregion

                #region speed list TRs
                // Applies the same row rules as the performance block to SPEED items and the speed
                // placeholder.
                List<ReportItem> speedcategoryochecks = TuneupReporter.DetailedReport.HTMLReport.Where(x => x.CateroyID.Equals(ScanCategory.SPEED)).ToList();
                if (speedcategoryochecks.Count > 0)
                {
                    string speedcategory = string.Empty;
                    foreach (ReportItem section in speedcategoryochecks)
                    {

                        if (section.Properties.Count > 0)
                        {
                            speedcategory += _WarningTR(string.Format("{0} - {1}", section.Name, section.HtmlPattern)).ToString();
                        }
                        else
                        {
                            speedcategory += _GoodTR(section.Name + " - " + (TuneupReporter.Mode == TuneupScanMode.Scan ? ResourceMgr.Instance.GetStringValue("JID_TuneupHtmlReporter_NoIssuesDetected").ToString() : ResourceMgr.Instance.GetStringValue("JID_TuneupHtmlReporter_NoActionTaken").ToString())).ToString();
                        }

                    }

                    lowerBody = lowerBody.Replace("{speedTRs}", speedcategory.ToString());
                }
                else
                {
                    // With no speed items, the placeholder gets the single generic good row.
                    lowerBody = lowerBody.Replace("{speedTRs}", _GoodTR(ResourceMgr.Instance.GetStringValue("JID_NoIssuesDetected")).ToString());
                }
                #endregion

                #region stability list TRs
                // Applies the same row rules to STABILITY items and the stability placeholder.
                List<ReportItem> stabilitycategoryochecks = TuneupReporter.DetailedReport.HTMLReport.Where(x => x.CateroyID.Equals(ScanCategory.STABILITY)).ToList();
                if (stabilitycategoryochecks.Count > 0)
                {
                    string stabilitycategory = string.Empty;
                    foreach (ReportItem section in stabilitycategoryochecks)
                    {

                        if (section.Properties.Count > 0)
                        {
                            stabilitycategory += _WarningTR(string.Format("{0} - {1}", section.Name, section.HtmlPattern)).ToString();
                        }
                        else
                        {
                            stabilitycategory += _GoodTR(section.Name + " - " + (TuneupReporter.Mode == TuneupScanMode.Scan ? ResourceMgr.Instance.GetStringValue("JID_TuneupHtmlReporter_NoIssuesDetected").ToString() : ResourceMgr.Instance.GetStringValue("JID_TuneupHtmlReporter_NoActionTaken").ToString())).ToString();
                        }

                    }

                    lowerBody = lowerBody.Replace("{stabilityTRs}", stabilitycategory.ToString());
                }
                else
                {
                    // With no stability items, the placeholder gets the single generic good row.
                    lowerBody = lowerBody.Replace("{stabilityTRs}", _GoodTR(ResourceMgr.Instance.GetStringValue("JID_NoIssuesDetected")).ToString());
                }
                #endregion
            }
            catch (Exception x)
            {
                // Only the message is logged. The caller receives the partly filled body and must
                // check subject for emptiness.
                Logger.Instance.Error("_createEmailReportFromTemplate Error - " + x.Message, false);
            }
            return lowerBody;
        }

        /// <summary>
        /// Fetches the supported-app list from the vulnerability web service and returns the keys
        /// whose value reads "1". Any failure, including an error flag in the response, is logged,
        /// and the names collected before it are returned, often none.
        /// </summary>
        public static List<string> GetSupportedVulnerabilityApps()
        {
            List<string> names = new List<string>();
            try
            {
                var pl = new Web.Web();
                pl.ValidateIsSuccessField = false;
                // When Get returns false, parsing is skipped and the empty list is returned.
                if (pl.Get(URLs.VulnerabilityAppList, "", "", null, false))
                {
                    var jresults = JObject.Parse(pl.Response);
                    // A missing error field makes the bool cast throw. A true value throws on
                    // purpose so that the catch logs the raw response.
                    if ((bool)(jresults["error"]))
                    {
                        throw new Exception("WS Responded with an error, response:" + pl.Response);
                    }
                    // Software must be an object mapping app names to flags. A string "1" and a
                    // number 1 both print as "1" and are included. For example, {"A":"1","B":0}
                    // gives ["A"].
                    foreach (KeyValuePair<string, JToken> kVal in jresults["Software"] as JObject)
                    {
                        if (kVal.Value.ToString() == "1")
                        {
                            names.Add(kVal.Key);
                        }
                    }
                    try
                    {
                        // Sorts by the first character only, comparing char codes, so capitals
                        // come before lowercase: zip, Chrome, app becomes Chrome, app, zip. Names
                        // sharing a first character keep the service's order because OrderBy is
                        // stable. An empty name throws, and the empty catch keeps the unsorted
                        // list.
                        names = names.OrderBy(r => r.ElementAt(0)).ToList();
                    }
                    catch { }
                }
            }
            catch (Exception x)
            {
                Logger.Instance.Error("GetSupportedVulnerabilityApps Error:" + x.Message, false);
            }
            // Returns an empty list, never null, when the request fails or nothing is supported.
            return names;
        }
    }
}
