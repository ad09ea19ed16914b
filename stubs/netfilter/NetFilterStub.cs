// Stand-in for the web filter service NetFilterSrv (the host of parental control and ID theft),
// which reads its shared-memory queue (Protocol.SMQueues.NetFilterListenerQueueName).
// While it runs it plays the Windows service: a file named NetFilterSrv in the played services
// folder (<DataFolder>/PlayedServices, ServiceHelper.GetPlayedServicesFolder()) holds its process
// id; the file goes at exit.
// It takes the settings change the features send (ControlCenter/OnSettingsChangeRequest):
//  - ManageMyKids: loads the parental control settings the feature switched into
//    Config/Plugins/MyKids/EngineConfig (GlobalSettings.json, User_<id>.json, UserRules_<id>.json)
//    and prints what it now filters: on/off and, per profile, its sites, how many category groups
//    (and categories) it has on, and its weekly time limit.
//  - ManageIDTheft: prints that the ID theft settings were taken.
// Then it signals the request's NamedEvent, the acknowledgement the feature waits for.
// There is no filtering of traffic.
//
// Run: mono NetFilterStub.exe   (prints "NetFilterStub listening on <queue>" when ready; stops when
// its standard input closes or a line is read). Queues and folders come from the suite's settings
// (JALVIVIK_SMIPCFolder, JALVIVIK_DataFolder...).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Jalvivik.Common;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.MyKids;
using Jalvivik.ObjectModule.WebFiltering;

namespace Jalvivik.Stubs.NetFilter
{
    public static class NetFilterStub
    {
        private const string ServiceName = "NetFilterSrv";

        public static int Main(string[] args)
        {
            var queue = new SMIPC();
            if (!queue.Create2(SMIPC.Endpoint.Server, Protocol.SMQueues.NetFilterListenerQueueName, Protocol.SMQueues.NetFilterListenerQueueSizeBytes, _onPacket))
            {
                Console.Error.WriteLine("NetFilterStub: cannot open " + Protocol.SMQueues.NetFilterListenerQueueName);
                return 1;
            }

            string played = Path.Combine(Directories.GetProductDataRootFolder(), "PlayedServices", ServiceName);
            Directory.CreateDirectory(Path.GetDirectoryName(played));
            File.WriteAllText(played, Process.GetCurrentProcess().Id.ToString());
            try
            {
                Console.WriteLine("NetFilterStub listening on " + Protocol.SMQueues.NetFilterListenerQueueName);
                Console.Out.Flush();
                Console.In.ReadLine();
            }
            finally
            {
                File.Delete(played);
                queue.Close();
            }
            return 0;
        }

        private static void _onPacket(string channelId, string data)
        {
            try
            {
                var packet = new GenericPacket(data);
                if (!packet.IsSubTypeOf(Protocol.Generic.OnSettingsChangeRequest))
                {
                    Logger.Instance.Trace($"NetFilterStub - packet ignored: {packet.type}/{packet.subtype}");
                    return;
                }

                if (packet.GetBooleanValue("ManageMyKids", false))
                {
                    _print(_myKidsSettings());
                }

                if (packet.GetBooleanValue("ManageIDTheft", false))
                {
                    _print("ID theft settings taken");
                }

                string namedEvent = packet.GetValue("NamedEvent", "");
                if (!string.IsNullOrEmpty(namedEvent))
                {
                    Events.SignalNamedEvent(namedEvent);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error - " + ex.Message);
            }
        }

        /// <summary>What the parental control settings in the engine folder tell the filter to do.</summary>
        private static string _myKidsSettings()
        {
            string folder = Path.Combine(Directories.GetConfigFolder(), @"Plugins\MyKids\EngineConfig");
            var global = NewtonsoftHelper.DeserializeObject<MyKidsGlobalSettings>(File.ReadAllText(Path.Combine(folder, "GlobalSettings.json")), true);
            var rules = Directory.GetFiles(folder, "UserRules_*.json")
                .Select(f => NewtonsoftHelper.DeserializeObject<MyKidsRule>(File.ReadAllText(f), true))
                .Where(r => r != null)
                .ToDictionary(r => r.UserID);

            var profiles = new List<string>();
            foreach (string file in Directory.GetFiles(folder, "User_*.json"))
            {
                var user = NewtonsoftHelper.DeserializeObject<MyKidsUserInfo>(File.ReadAllText(file), true);
                MyKidsRule rule;
                rules.TryGetValue(user.UserID, out rule);
                var sites = rule?.SiteFilters;
                var groupsOn = sites?.CategoriesGroups?.Where(g => g.enabled).ToList() ?? new List<URLCategoryGroupItem>();
                profiles.Add(string.Format("{0} ({1}): allowed [{2}], blocked [{3}], {4} category group(s) on ({5} categories), {6} min a week",
                    user.Name,
                    user.WindowsUsername,
                    string.Join(",", sites?.CustomSitesAllowed?.Keys ?? Enumerable.Empty<string>()),
                    string.Join(",", sites?.CustomSitesBlocked?.Keys ?? Enumerable.Empty<string>()),
                    groupsOn.Count,
                    groupsOn.Sum(g => g.categories?.Count ?? 0),
                    rule?.TimeLimits?.WeeklyAllowedTime ?? 0));
            }

            return string.Format("MyKids settings taken: filter {0}, {1} profile(s){2}", global?.isEnabled == true ? "on" : "off", profiles.Count,
                profiles.Count > 0 ? "; " + string.Join("; ", profiles) : "");
        }

        private static void _print(string line)
        {
            Logger.Instance.Trace("NetFilterStub - " + line);
            Console.WriteLine(line);
            Console.Out.Flush();
        }
    }
}
