// Stand-in for the AV engine: the Windows services AMRT/WRSVC that read the on-demand scanner's
// shared-memory queue (Protocol.SMQueues.ODListenerQueueName), scan what they are asked to and
// answer into the control center's queues (ControlCenterHigh/LowQueueName).
// It takes the packets AntiVirusFeature writes there:
//  - AVScanRequestPacket (ControlCenter/ScanRequestPacket): walks the request's ScanPaths (a saved
//    custom-scan packet is loaded first), sends one ODAVScanner/ScannedItemPacket per file (low
//    queue), one ODAVScanner/MalwareDetectPacket per file that holds the EICAR test string and one
//    ODAVScanner/ConcludeScanPacket at the end (high queue), all on the request's channel.
//  - AVQuarantineRequestPacket (ControlCenter/QuarantineRequest): Quarantine moves the detected
//    files (IDs = detection ids it reported, or file paths) into the quarantine folder; SnapShot
//    lists, Restore moves back, Delete/DeleteExpired delete quarantined items; each is answered
//    with an ODAVScanner/QuarantinerResponse holding RequestType and QuarantineIDs.
// Only the EICAR test string is detected; there are no signatures.
//
// Run: mono AvEngineStub.exe   (prints "AvEngineStub listening on <queue>" when ready; stops when
// its standard input closes or a line is read). Queues and folders come from the suite's settings
// (JALVIVIK_SMIPCFolder, JALVIVIK_DataFolder...).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Jalvivik.Common;
using Jalvivik.ObjectModule;
using AVScanner = Jalvivik.ObjectModule.Protocol.AVScanner;
using QMRequestType = Jalvivik.ObjectModule.AVQuarantineRequestPacket.QMRequestType;

namespace Jalvivik.Stubs.AvEngine
{
    public static class AvEngineStub
    {
        // Written in two halves so that this source does not hold the whole test signature.
        private static readonly string _eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD" + "-ANTIVIRUS-TEST-FILE!$H+H*";
        private const string MalwareName = "EICAR-Test-File";
        private const int MaxScannedFileBytes = 1024 * 1024;
        private const string PathSuffix = ".path";

        // Detection id -> path of the file it was found in, for quarantine requests.
        private static readonly Dictionary<string, string> _detections = new Dictionary<string, string>();

        public static int Main(string[] args)
        {
            var queue = new SMIPC();
            if (!queue.Create2(SMIPC.Endpoint.Server, Protocol.SMQueues.ODListenerQueueName, Protocol.SMQueues.ODListenerQueueSizeBytes, _onPacket))
            {
                Console.Error.WriteLine("AvEngineStub: cannot open " + Protocol.SMQueues.ODListenerQueueName);
                return 1;
            }

            Console.WriteLine("AvEngineStub listening on " + Protocol.SMQueues.ODListenerQueueName);
            Console.Out.Flush();
            Console.In.ReadLine();
            queue.Close();
            return 0;
        }

        private static void _onPacket(string channelId, string data)
        {
            try
            {
                var packet = new GenericPacket(data);
                if (packet.IsSavedPacket)
                {
                    packet = GenericPacket.Load(packet.GetValue(Protocol.ReservedSavedPacketFilePath, ""), packet.GetBooleanValue(Protocol.ReservedContentEncrypted, false), true) ?? packet;
                }

                if (packet.IsSubTypeOf(Protocol.ControlCenter.AVScanRequest))
                {
                    var request = new AVScanRequestPacket();
                    request.GetPacket(packet.ToJson());
                    new Thread(() => _scan(request)) { IsBackground = true }.Start();
                }
                else if (packet.IsSubTypeOf(Protocol.ControlCenter.QuarantineRequest))
                {
                    _quarantine(packet);
                }
                else
                {
                    Logger.Instance.Trace($"AvEngineStub - packet ignored: {packet.type}/{packet.subtype}");
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error - " + ex.Message);
            }
        }

        #region Scan
        private static void _scan(AVScanRequestPacket request)
        {
            int scanned = 0, detected = 0;
            int scanMode = (int)request.ScanMode;
            foreach (string file in request.GetScanPaths().SelectMany(_files))
            {
                scanned++;
                var item = _odPacket(AVScanner.SubTypeScanedItemPacket, request);
                item.AddValue("ItemPath", file);
                item.AddIntValue("ScannedCnt", scanned);
                item.AddIntValue("MalwaresDetected", detected);
                item.AddIntValue("ScanStatus", (int)AVUtils.ScanStatus.scanStatusRunning);
                _send(item, false);

                if (!_holdsEicar(file))
                {
                    continue;
                }

                detected++;
                string detectionId = Guid.NewGuid().ToString();
                lock (_detections)
                {
                    _detections[detectionId] = file;
                }

                var detect = _odPacket(AVScanner.SubTypeMalwareDetectPacket, request);
                detect.Priority = Protocol.Priority.High;
                detect.AddValue("DetectionID", detectionId);
                detect.AddValue("MalwareName", MalwareName);
                detect.AddValue("ItemPath", file);
                detect.AddBooleanValue("wasDetected", true);
                detect.AddBooleanValue("ItemStillInfected", true);
                detect.AddIntValue("ObjectActionFlags", (int)AVUtils.ObjectActionFlags.objectActionAskUserRemediation);
                detect.AddIntValue("CreationTime", (int)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds);
                _send(detect, true);
            }

            var conclude = _odPacket(AVScanner.SubTypeConcludeScanPacket, request);
            conclude.AddIntValue("ScannedCnt", scanned);
            conclude.AddIntValue("MalwaresDetected", detected);
            conclude.AddIntValue("TotalStillInfected", detected);
            conclude.AddIntValue("ScanStatus", (int)AVUtils.ScanStatus.scanStatusCompleted);
            conclude.Status = Protocol.Status.Completed;
            conclude.Result = Protocol.Result.Succeeded;
            _send(conclude, true);
            Logger.Instance.Trace($"AvEngineStub - scan {request.channelid} mode:{scanMode} scanned:{scanned} detected:{detected}");
        }

        private static GenericPacket _odPacket(string subType, AVScanRequestPacket request)
        {
            var packet = new GenericPacket(AVScanner.ODType, subType, request.channelid);
            packet.AddIntValue("ScanMode", (int)request.ScanMode);
            packet.AddValue("ScanName", request.ScanName);
            packet.AddValue("TaskID", request.TaskID);
            return packet;
        }

        private static IEnumerable<string> _files(string path)
        {
            if (File.Exists(path))
            {
                return new[] { path };
            }

            var files = new List<string>();
            var folders = new Stack<string>();
            if (Directory.Exists(path))
            {
                folders.Push(path);
            }

            while (folders.Count > 0)
            {
                string folder = folders.Pop();
                try
                {
                    files.AddRange(Directory.GetFiles(folder));
                    foreach (string sub in Directory.GetDirectories(folder))
                    {
                        folders.Push(sub);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Warn($"AvEngineStub - cannot read {folder}: {ex.Message}");
                }
            }

            return files;
        }

        private static bool _holdsEicar(string file)
        {
            try
            {
                var info = new FileInfo(file);
                return info.Length <= MaxScannedFileBytes && Encoding.ASCII.GetString(File.ReadAllBytes(file)).Contains(_eicar);
            }
            catch (Exception ex)
            {
                Logger.Instance.Warn($"AvEngineStub - cannot read {file}: {ex.Message}");
                return false;
            }
        }
        #endregion

        #region Quarantine
        private static void _quarantine(GenericPacket request)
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
                            string quarantineId = Guid.NewGuid().ToString();
                            File.Move(path, Path.Combine(folder, quarantineId));
                            File.WriteAllText(Path.Combine(folder, quarantineId + PathSuffix), path);
                            answered.Add(quarantineId);
                        }
                    }
                    break;
                case QMRequestType.SnapShot:
                    answered = chosen;
                    break;
                case QMRequestType.Restore:
                    foreach (string id in chosen)
                    {
                        string original = File.ReadAllText(Path.Combine(folder, id + PathSuffix));
                        Directory.CreateDirectory(Path.GetDirectoryName(original));
                        File.Move(Path.Combine(folder, id), original);
                        File.Delete(Path.Combine(folder, id + PathSuffix));
                        answered.Add(id);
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
        #endregion

        private static void _send(GenericPacket packet, bool high)
        {
            bool sent = high
                ? packet.WriteOnceW(Protocol.SMQueues.ControlCenterHighQueueName, Protocol.SMQueues.ControlCenterHighQueueSizeBytes, packet.channelid)
                : packet.WriteOnceW(Protocol.SMQueues.ControlCenterLowQueueName, Protocol.SMQueues.ControlCenterLowQueueSizeBytes, packet.channelid);
            if (!sent)
            {
                Logger.Instance.Warn($"AvEngineStub - {packet.subtype} not sent, control center queue is not open");
            }
        }
    }
}
