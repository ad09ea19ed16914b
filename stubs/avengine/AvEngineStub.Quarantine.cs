// Stand-in for the AV engine's quarantine (AMRT): AVQuarantineRequestPacket (ControlCenter/
// QuarantineRequest) on the scanner queue. Quarantine moves the detected files (IDs = detection ids
// it reported, or file paths) into the quarantine folder; SnapShot lists, Restore moves back,
// Delete/DeleteExpired delete quarantined items; each is answered with an ODAVScanner/
// QuarantinerResponse holding RequestType and QuarantineIDs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jalvivik.Common;
using Jalvivik.ObjectModule;
using AVScanner = Jalvivik.ObjectModule.Protocol.AVScanner;
using QMRequestType = Jalvivik.ObjectModule.AVQuarantineRequestPacket.QMRequestType;

namespace Jalvivik.Stubs.AvEngine
{
    public static partial class AvEngineStub
    {
        private const string PathSuffix = ".path";

        private static void _onQuarantineRequest(GenericPacket request)
        {
            var requestType = (QMRequestType)request.GetIntValue("RequestType", 0);
            List<string> ids = NewtonsoftHelper.DeserializeObject<List<string>>(request.GetValue("IDs", ""), true) ?? new List<string>();
            string folder = Directories.GetAntiVirusQuarantineFolder();
            Directory.CreateDirectory(folder);
            var stored = Directory.GetFiles(folder, "*" + PathSuffix).Select(Path.GetFileNameWithoutExtension).ToList();
            List<string> chosen = ids.Contains(GlobalVar._any_) || ids.Count == 0 ? stored : stored.Intersect(ids).ToList();
            var answered = new List<string>();

            switch (requestType)
            {
                case QMRequestType.Quarantine:
                    foreach (string id in ids)
                    {
                        string path;
                        lock (_detections)
                        {
                            path = _detections.TryGetValue(id, out string found) ? found : id;
                        }

                        if (File.Exists(path))
                        {
                            answered.Add(_quarantineFile(path));
                        }
                    }
                    break;
                case QMRequestType.SnapShot:
                    answered = chosen;
                    break;
                case QMRequestType.Restore:
                    foreach (string id in chosen)
                    {
                        try
                        {
                            string original = File.ReadAllText(Path.Combine(folder, id + PathSuffix));
                            Directory.CreateDirectory(Path.GetDirectoryName(original));
                            File.Move(Path.Combine(folder, id), original);
                            File.Delete(Path.Combine(folder, id + PathSuffix));
                            answered.Add(id);
                        }
                        catch (Exception ex)
                        {
                            Logger.Instance.Warn($"AvEngineStub - cannot restore {id}: {ex.Message}");
                        }
                    }
                    break;
                case QMRequestType.Delete:
                case QMRequestType.DeleteExpired:
                    DateTime before = DateTime.UtcNow.AddDays(-7 * request.GetIntValue("QuarantineExpirationWeeks", 0));
                    foreach (string id in chosen)
                    {
                        string item = Path.Combine(folder, id + PathSuffix);
                        if (requestType == QMRequestType.Delete || File.GetCreationTimeUtc(item) < before)
                        {
                            File.Delete(Path.Combine(folder, id));
                            File.Delete(item);
                            answered.Add(id);
                        }
                    }
                    break;
            }

            // A snapshot is answered with Pending packets: GetInSecuredItems reads their QuarantineIDs,
            // QuarantineItemsExists (CheckExistsOnly) one QuarantineID per packet. Restore/Delete read
            // QuarantineIDs from the Succeeded packet; the Completed packet ends the caller's wait.
            var response = new GenericPacket(AVScanner.ODType, AVScanner.SubTypeQuarantineResponse, request.channelid);
            response.AddIntValue("RequestType", (int)requestType);
            if (requestType == QMRequestType.SnapShot)
            {
                response.Status = Protocol.Status.Pending;
                foreach (string id in request.GetBooleanValue("CheckExistsOnly", false) ? answered : new List<string>())
                {
                    response.AddValue("QuarantineID", id);
                    _send(response, true);
                }

                response.AddValue("QuarantineID", "");
                response.AddValue("QuarantineIDs", NewtonsoftHelper.SerializesObject(answered));
                _send(response, true);
            }

            response.AddValue("QuarantineIDs", NewtonsoftHelper.SerializesObject(requestType == QMRequestType.SnapShot ? new List<string>() : answered));
            response.Status = Protocol.Status.Completed;
            response.Result = Protocol.Result.Succeeded;
            _send(response, true);
            Logger.Instance.Trace($"AvEngineStub - quarantine {requestType} {request.channelid}: {answered.Count} item(s)");
        }

        // Moves the file into the quarantine folder, beside a note of where it was; returns its quarantine id.
        private static string _quarantineFile(string path)
        {
            string folder = Directories.GetAntiVirusQuarantineFolder();
            Directory.CreateDirectory(folder);
            string quarantineId = Guid.NewGuid().ToString();
            File.Move(path, Path.Combine(folder, quarantineId));
            File.WriteAllText(Path.Combine(folder, quarantineId + PathSuffix), path);
            return quarantineId;
        }
    }
}
