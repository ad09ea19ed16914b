using Jalvivik.Common;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.AppsMgr;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Jalvivik.UtilityEx
{
    /// <summary>
    /// The helper program the service and the setup start with a verb, as the logged-in user or
    /// elevated, for work that must run in that context:
    ///   ResolvePaths &lt;sid&gt; "&lt;json file&gt;" &lt;resolveSystemAppsToFamilyID&gt;
    ///       reads a JSON list of paths from the file and writes back the list of (path, resolved) pairs.
    ///   appssnapshot &lt;sid&gt; &lt;capabilities&gt; "&lt;json file&gt;" &lt;respondCallerWhenReady&gt;
    ///       writes the store apps holding those capabilities (Privacy library) to the file.
    ///   InstallWSA "&lt;encrypted json file&gt;"
    ///   CleanPreInstalledWSAAssets "&lt;WRTD location&gt;" "&lt;reason&gt;"
    ///   &lt;bridge call&gt; "&lt;WRTD bridge dll&gt;" "&lt;output json file&gt;" [args]   (e.g. SwitchKeycode)
    /// The exit code is the verb's result; output goes to the files the callers read back.
    /// </summary>
    public class Program
    {
        // Exit codes of InstallWSA and CleanPreInstalledWSAAssets: the values of CDLPSetup.WSASetupRetCode.
        private const int WSASetupSuccess = 0;
        private const int WSASetupFailure = 1;
        private const int WSASetupNotSupported = 2;

        public static int Main(string[] args)
        {
            Logger.Instance.Trace("JalvivikUtilityEx started, args: " + string.Join(" ", args ?? new string[0]));
            if (args == null || args.Length == 0)
            {
                Logger.Instance.Error("JalvivikUtilityEx - no verb given");
                return 1;
            }

            try
            {
                switch (args[0].ToLowerInvariant())
                {
                    case "resolvepaths":
                        return ResolvePaths(args);
                    case "appssnapshot":
                        return AppsSnapshot(args);
                    case "installwsa":
                        return InstallWSA(args);
                    case "cleanpreinstalledwsaassets":
                        return CleanPreInstalledWSAAssets(args);
                    default:
                        return WSABridgeCall(args);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error - " + ex.Message);
            }

            return 1;
        }

        private static string Arg(string[] args, int index, string defaultValue = "")
        {
            return args.Length > index ? args[index].Trim('"') : defaultValue;
        }

        private static bool BoolArg(string[] args, int index)
        {
            bool value;
            return bool.TryParse(Arg(args, index), out value) && value;
        }

        private static int ResolvePaths(string[] args)
        {
            string sid = Arg(args, 1);
            string file = Arg(args, 2);
            bool resolveSystemAppsToFamilyID = BoolArg(args, 3);

            List<string> paths = NewtonsoftHelper.DeserializeObject<List<string>>(File.ReadAllText(file), true, false) ?? new List<string>();
            List<KeyValuePair<string, string>> resolved = AppsMgr.ResolvePaths(sid, paths.ToArray(), resolveSystemAppsToFamilyID);
            File.WriteAllText(file, NewtonsoftHelper.SerializesObject(resolved));
            Logger.Instance.Trace($"ResolvePaths - sid:{sid}, {paths.Count} paths resolved into {file}");
            return 0;
        }

        private static int AppsSnapshot(string[] args)
        {
            string sid = Arg(args, 1);
            short capabilities;
            if (!short.TryParse(Arg(args, 2), out capabilities))
            {
                Logger.Instance.Error("appssnapshot - invalid capabilities: " + Arg(args, 2));
                return 1;
            }

            string file = Arg(args, 3);
            bool respondCallerWhenReady = BoolArg(args, 4);

            List<AppItem> apps = AppsMgr.GetSystemAppsSnapshot(sid, (AppCapability)capabilities);
            if (apps == null)
            {
                Logger.Instance.Error($"appssnapshot - no snapshot for sid:{sid}");
                return 1;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, NewtonsoftHelper.SerializesObject(apps));
            Logger.Instance.Trace($"appssnapshot - sid:{sid}, {apps.Count} apps written to {file}");

            if (respondCallerWhenReady)
            {
                // The request came from the AV engine: it is told where the snapshot lies.
                GenericPacket response = new GenericPacket();
                response.Set(Protocol.Generic.Type, Protocol.Generic.SubTypeResponseAppsSnapshot, Protocol.AVScanner.AVPoliciesChannelID);
                response.AddValue("sid", sid);
                response.AddValue("path", file);
                bool sent = response.WriteOnceW(Protocol.SMQueues.AMRTCmdListenerQueueName, Protocol.SMQueues.AMRTCmdListenerQueueSizeBytes, response.channelid);
                Logger.Instance.Trace("appssnapshot - caller notified: " + sent);
            }

            return 0;
        }

        /// <summary>
        /// The WSA agent is installed through its WRTD library (named in the encrypted input); the
        /// result is written back into the same file as plain JSON.
        /// </summary>
        private static int InstallWSA(string[] args)
        {
            string file = Arg(args, 1);
            string plain;
            if (!CryptoHelperOnce.DecryptW(File.ReadAllText(file), out plain))
            {
                Logger.Instance.Error("InstallWSA - could not read " + file);
                WriteResult(file, "FAILURE", "input could not be read");
                return WSASetupFailure;
            }

            JObject input = JObject.Parse(plain);
            string dllLocation = (string)input["wrtdDllLocation"] ?? string.Empty;
            bool abortInstall = input["abortInstall"] != null && (bool)input["abortInstall"];
            Logger.Instance.Trace($"InstallWSA - WRTD location:{dllLocation}, abortInstall:{abortInstall}");

            if (abortInstall)
            {
                WriteResult(file, "FAILURE", "install aborted");
                return WSASetupFailure;
            }

            // Only the agent's own library installs it, and this build carries no way to call it.
            WriteResult(file, "NOTSUPPORTED", File.Exists(dllLocation) ? "WRTD library cannot be called here: " + dllLocation : "WRTD library not found: " + dllLocation);
            return WSASetupNotSupported;
        }

        private static int CleanPreInstalledWSAAssets(string[] args)
        {
            string wrtdLocation = Arg(args, 1);
            string reason = Arg(args, 2);
            Logger.Instance.Trace($"CleanPreInstalledWSAAssets - WRTD location:{wrtdLocation}, reason:{reason}");

            // Nothing pre-installed means nothing to clean; present assets are removed only by the
            // agent's own library.
            if (string.IsNullOrEmpty(wrtdLocation) || (!File.Exists(wrtdLocation) && !Directory.Exists(wrtdLocation)))
            {
                return WSASetupSuccess;
            }

            Logger.Instance.Warn("CleanPreInstalledWSAAssets - WRTD library cannot be called here: " + wrtdLocation);
            return WSASetupNotSupported;
        }

        /// <summary>
        /// A call into the WSA bridge (FeaturesService._WSABridgeHelper): the bridge dll, the output
        /// file the service reads back as a JSON dictionary, then the call's own arguments. The exit
        /// code is the bridge's return code.
        /// </summary>
        private static int WSABridgeCall(string[] args)
        {
            string operation = args[0];
            string bridgePath = Arg(args, 1);
            string outputFile = Arg(args, 2);
            if (string.IsNullOrEmpty(outputFile))
            {
                Logger.Instance.Error("JalvivikUtilityEx - unknown verb: " + operation);
                return 1;
            }

            bool installed = File.Exists(bridgePath);
            Logger.Instance.Trace($"WSABridgeCall - {operation}, bridge:{bridgePath}, installed:{installed}");
            var result = new Dictionary<string, string>()
            {
                { "Operation", operation },
                { "MessageID", "0" },
                { "Error", installed ? "WSA bridge cannot be called here" : "WSA bridge not installed" }
            };
            File.WriteAllText(outputFile, NewtonsoftHelper.SerializesObject(result));
            return (int)Marshaling.WSABridgeAPIs.WSABridgeRetCode.notImplemented;
        }

        private static void WriteResult(string file, string result, string error)
        {
            File.WriteAllText(file, NewtonsoftHelper.SerializesObject(new Dictionary<string, string>() { { "Result", result }, { "Error", error } }));
        }
    }
}
