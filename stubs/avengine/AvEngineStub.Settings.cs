// Stand-in for the AV engine's settings (AMRT): requests on the scanner queue, each answered on the
// request's channel.
//  - SubTypeGetSettingsRequest / SubTypeSetSettingsRequest: the scanner settings (WSASettings as JSON
//    in SettingsDump). A set keeps what it is sent; a get answers with what was kept (at start the
//    suite's recommended settings, real-time shield on). Both are answered with an
//    ODAVScanner/SubTypeSettingsResponse.
//  - SubTypeAddExcludeRequest / SubTypeGetExcludeRequest: the excluded folders and files
//    (CDLPExcludeItem list as JSON in ExcludeDump). The settings' list replaces the kept one; an
//    exclusion from a scan report (ByReportExclude) is added to it. Answered with an
//    ODAVScanner/SubTypeExcludeResponse.
//  - OnSettingsChangeRequest: re-reads the excluded files and extensions the control center keeps in
//    the registry (AntiVirusExcludedFilesTree / AntiVirusExcludedExtensionTree).
// A scan skips what is excluded: items of the list marked excludeTypeAllow (a folder with what it
// holds, or a file) or given as a bare file path (a scan report's exclusion), and the files and
// extensions whose mask has OnDemand.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jalvivik.Common;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Common;
using Jalvivik.ObjectModule.WSA;
using AVScanner = Jalvivik.ObjectModule.Protocol.AVScanner;

namespace Jalvivik.Stubs.AvEngine
{
    public static partial class AvEngineStub
    {
        private static readonly object _settingsLock = new object();

        private static string _settings = _defaultSettings();

        private static List<CDLPExcludeItem> _excluded = new List<CDLPExcludeItem>();

        private static List<string> _excludedFiles = new List<string>();

        private static List<string> _excludedExtensions = new List<string>();

        // The engine starts with the suite's recommended settings and its real-time shield on.
        private static string _defaultSettings()
        {
            var policy = new AVScannerPolicyPacketCDLP { SettingsSliderMode = SettingsSliderMode.Recommended };
            policy.scanSettings.RealTimeShieldsEnabled = true;
            return NewtonsoftHelper.SerializesObject(policy.WSASettings);
        }

        private static void _onGetSettings(GenericPacket request)
        {
            var answer = _answer(request, AVScanner.SubTypeSettingsResponse);
            lock (_settingsLock)
            {
                answer.AddValue(AVScanner.SettingsDump, _settings);
            }

            _send(answer, true);
        }

        private static void _onSetSettings(GenericPacket request)
        {
            string json = request.GetValue(AVScanner.SettingsDump, "");
            bool valid = NewtonsoftHelper.DeserializeObject<WSASettings>(json, true, false) != null;
            if (valid)
            {
                lock (_settingsLock)
                {
                    _settings = json;
                }
            }

            Logger.Instance.Trace($"AvEngineStub - settings set:{valid} {json}");
            _send(_answer(request, AVScanner.SubTypeSettingsResponse, valid), true);
        }

        private static void _onAddExclude(GenericPacket request)
        {
            var items = NewtonsoftHelper.DeserializeObject<List<CDLPExcludeItem>>(request.GetValue(AVScanner.ExcludeDump, ""), true, false);
            if (items != null)
            {
                lock (_settingsLock)
                {
                    _excluded = request.GetBooleanValue("ByReportExclude", false)
                        ? _excluded.Where(x => !items.Any(i => i.path == x.path)).Concat(items).ToList()
                        : items;
                }
            }

            Logger.Instance.Trace($"AvEngineStub - exclusions added:{items?.Count}");
            var answer = _answer(request, AVScanner.SubTypeExcludeResponse, items != null);
            answer.AddIntValue("ExclusionsFailedCount", 0);
            _send(answer, true);
        }

        private static void _onGetExclude(GenericPacket request)
        {
            var answer = _answer(request, AVScanner.SubTypeExcludeResponse);
            lock (_settingsLock)
            {
                answer.AddValue(AVScanner.ExcludeDump, NewtonsoftHelper.SerializesObject(_excluded));
            }

            _send(answer, true);
        }

        private static void _onSettingsChange(GenericPacket request)
        {
            Func<string, List<string>> onDemand = tree => RegHelper.GetKeyIntValues(tree)
                .Where(x => int.TryParse(x.Value, out int mask) && ((AVExcludeMask)mask).HasFlag(AVExcludeMask.OnDemand))
                .Select(x => x.Key).ToList();
            lock (_settingsLock)
            {
                _excludedFiles = onDemand(GlobalVar.AntiVirusExcludedFilesTree);
                _excludedExtensions = onDemand(GlobalVar.AntiVirusExcludedExtensionTree).Select(x => x.TrimStart('*', '.')).ToList();
            }

            Logger.Instance.Trace($"AvEngineStub - excluded files:{_excludedFiles.Count} extensions:{_excludedExtensions.Count}");
        }

        private static bool _isExcluded(string file)
        {
            lock (_settingsLock)
            {
                return _excluded.Any(x => (x.itemType.HasFlag(WSAExcludeItemType.excludeTypeAllow) || x.itemType == WSAExcludeItemType.excludeTypeFilePath) && _within(file, x.path)) ||
                    _excludedFiles.Any(x => string.Equals(x, file, StringComparison.OrdinalIgnoreCase)) ||
                    _excludedExtensions.Any(x => string.Equals("." + x, Path.GetExtension(file), StringComparison.OrdinalIgnoreCase));
            }
        }

        // The file itself, or a file under the folder.
        private static bool _within(string file, string path)
        {
            string folder = path.TrimEnd('/', '\\');
            return string.Equals(file, folder, StringComparison.OrdinalIgnoreCase) ||
                (file.Length > folder.Length && file.StartsWith(folder, StringComparison.OrdinalIgnoreCase) && (file[folder.Length] == '/' || file[folder.Length] == '\\'));
        }

        private static GenericPacket _answer(GenericPacket request, string subType, bool succeeded = true)
        {
            var answer = new GenericPacket(AVScanner.ODType, subType, request.channelid);
            answer.Priority = Protocol.Priority.High;
            answer.Status = Protocol.Status.Completed;
            answer.Result = succeeded ? Protocol.Result.Succeeded : Protocol.Result.Failed;
            return answer;
        }
    }
}
