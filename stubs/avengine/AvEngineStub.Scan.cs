// Stand-in for the AV engine's on-demand scanner (AMRT): the scans the control center asks for on
// the scanner queue, and the scan controls.
//  - AVScanRequestPacket (ControlCenter/ScanRequestPacket): walks the request's ScanPaths, or, for a
//    scan without paths (quick, full...), the folders of AVENGINE_SCAN_FOLDERS (separated by the path
//    separator), leaving out what is excluded (AvEngineStub.Settings.cs). It answers an
//    ODAVScanner/ScannerResponse (running), ScannedItemPackets with the progress (low queue), one
//    MalwareDetectPacket per file that holds the EICAR test string and one ConcludeScanPacket at the
//    end, all on the request's channel.
//  - A request with RemediateDetectionIDs (a remediation scan) moves the files of those detections
//    into the quarantine and reports each back with its QuarantineID, for the request's SourceScanID.
//  - Suspend / Resume / StopScanRequest act on the scan running on their channel: a suspended scan
//    waits, a stopped one concludes as aborted.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Jalvivik.Common;
using Jalvivik.ObjectModule;
using AVScanner = Jalvivik.ObjectModule.Protocol.AVScanner;

namespace Jalvivik.Stubs.AvEngine
{
    public static partial class AvEngineStub
    {
        private const int ProgressIntervalMilliseconds = 200;

        private class ScanJob
        {
            public AVScanRequestPacket Request;
            public readonly ManualResetEvent Running = new ManualResetEvent(true);
            public volatile bool Stopped;
        }

        // Channel -> scan running on it.
        private static readonly Dictionary<string, ScanJob> _scans = new Dictionary<string, ScanJob>();

        // Detection id -> path of the file it was found in, for remediation and quarantine requests.
        private static readonly Dictionary<string, string> _detections = new Dictionary<string, string>();

        private static void _onScanRequest(GenericPacket packet)
        {
            var job = new ScanJob { Request = new AVScanRequestPacket() };
            job.Request.GetPacket(packet.ToJson());
            lock (_scans)
            {
                _scans[job.Request.channelid] = job;
            }

            new Thread(() => _scan(job)) { IsBackground = true }.Start();
        }

        private static void _onSuspendScan(GenericPacket request)
        {
            _controlScan(request, job => job.Running.Reset(), AVUtils.ScanStatus.scanStatusPaused);
        }

        private static void _onResumeScan(GenericPacket request)
        {
            _controlScan(request, job => job.Running.Set(), AVUtils.ScanStatus.scanStatusRunning);
        }

        private static void _onStopScan(GenericPacket request)
        {
            // The scan's conclude packet answers a stop.
            _controlScan(request, job =>
            {
                job.Stopped = true;
                job.Running.Set();
            }, AVUtils.ScanStatus.scanStatusAborted);
        }

        private static void _controlScan(GenericPacket request, Action<ScanJob> act, AVUtils.ScanStatus status)
        {
            ScanJob job;
            lock (_scans)
            {
                _scans.TryGetValue(request.channelid, out job);
            }

            if (job == null)
            {
                _send(new AVScanReqResponsePacket(request.channelid, "No scan is running on this channel"), true);
                return;
            }

            act(job);
            Logger.Instance.Trace($"AvEngineStub - {request.subtype} {request.channelid}");
            if (status != AVUtils.ScanStatus.scanStatusAborted)
            {
                _send(_scanStatus(job.Request, status), true);
            }
        }

        private static void _scan(ScanJob job)
        {
            AVScanRequestPacket request = job.Request;
            DateTime started = DateTime.Now;
            int scanned = 0, detected = 0, stillInfected = 0;
            try
            {
                _send(_scanStatus(request, AVUtils.ScanStatus.scanStatusRunning), true);
                List<string> remediate = request.RemediateScan ? request.GetRemediateIDs() ?? new List<string>() : new List<string>();
                List<string> files = request.RemediateScan ? new List<string>() : _scanTargets(request).SelectMany(_files).Where(file => !_isExcluded(file)).ToList();
                DateTime lastProgress = DateTime.MinValue;
                foreach (string file in files)
                {
                    job.Running.WaitOne();
                    if (job.Stopped)
                    {
                        break;
                    }

                    scanned++;
                    bool infected = _holdsEicar(file);
                    if (infected)
                    {
                        detected++;
                        stillInfected++;
                        _send(_detection(request, file), true);
                    }

                    if (infected || scanned == files.Count || (DateTime.Now - lastProgress).TotalMilliseconds >= ProgressIntervalMilliseconds)
                    {
                        lastProgress = DateTime.Now;
                        var item = _odPacket(AVScanner.SubTypeScanedItemPacket, request);
                        item.AddValue("ItemPath", file);
                        item.AddIntValue("ScannedCnt", scanned);
                        item.AddIntValue("MalwaresDetected", detected);
                        item.AddIntValue("ScanStatus", (int)AVUtils.ScanStatus.scanStatusRunning);
                        item.Progress = (scanned * 100 / files.Count).ToString();
                        item.AddIntValue("ScanTimeElapsed", (int)(DateTime.Now - started).TotalSeconds);
                        _send(item, false);
                    }
                }

                foreach (string detectionId in remediate)
                {
                    job.Running.WaitOne();
                    if (job.Stopped)
                    {
                        break;
                    }

                    scanned++;
                    detected++;
                    if (!_remediate(request, detectionId))
                    {
                        stillInfected++;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error - " + ex.Message);
            }

            var conclude = _odPacket(AVScanner.SubTypeConcludeScanPacket, request);
            conclude.AddIntValue("ScannedCnt", scanned);
            conclude.AddIntValue("MalwaresDetected", detected);
            conclude.AddIntValue("TotalStillInfected", stillInfected);
            conclude.AddIntValue("ScanTimeElapsed", (int)(DateTime.Now - started).TotalSeconds);
            conclude.Progress = "100";
            conclude.Status = Protocol.Status.Completed;
            if (request.RemediateScan)
            {
                conclude.AddIntValue("RemediateRequestCount", detected);
                conclude.AddIntValue("QuarantinedCnt", detected - stillInfected);
            }

            if (job.Stopped)
            {
                conclude.AddIntValue("ScanStatus", (int)AVUtils.ScanStatus.scanStatusAborted);
                conclude.Result = Protocol.Result.Failed;
                conclude.ErrorMessage = "The scan was stopped";
            }
            else
            {
                conclude.AddIntValue("ScanStatus", (int)AVUtils.ScanStatus.scanStatusCompleted);
                conclude.Result = Protocol.Result.Succeeded;
            }

            lock (_scans)
            {
                _scans.Remove(request.channelid);
            }

            _send(conclude, true);
            Logger.Instance.Trace($"AvEngineStub - scan {request.channelid} mode:{request.ScanMode} stopped:{job.Stopped} scanned:{scanned} detected:{detected}");
        }

        private static GenericPacket _detection(AVScanRequestPacket request, string file)
        {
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
            detect.AddBooleanValue("ItemStillValid", true);
            detect.AddIntValue("ObjectActionFlags", (int)AVUtils.ObjectActionFlags.objectActionAskUserRemediation);
            return detect;
        }

        // Quarantines the file of an earlier detection and reports it under the same detection id.
        private static bool _remediate(AVScanRequestPacket request, string detectionId)
        {
            string file;
            lock (_detections)
            {
                _detections.TryGetValue(detectionId, out file);
            }

            if (file == null || !File.Exists(file))
            {
                Logger.Instance.Warn($"AvEngineStub - nothing to remediate for detection {detectionId} ({file})");
                return false;
            }

            var remediated = _odPacket(AVScanner.SubTypeMalwareDetectPacket, request);
            remediated.Priority = Protocol.Priority.High;
            remediated.AddValue("DetectionID", detectionId);
            remediated.AddValue("MalwareName", MalwareName);
            remediated.AddValue("ItemPath", file);
            remediated.AddBooleanValue("wasDetected", true);
            remediated.AddBooleanValue("ItemStillInfected", false);
            remediated.AddBooleanValue("ItemStillValid", false);
            remediated.AddBooleanValue("Quarantined", true);
            remediated.AddValue("QuarantineID", _quarantineFile(file));
            remediated.AddIntValue("ObjectActionFlags", (int)AVUtils.ObjectActionFlags.objectActionQuarantined);
            _send(remediated, true);
            return true;
        }

        private static GenericPacket _odPacket(string subType, AVScanRequestPacket request)
        {
            var packet = new GenericPacket(AVScanner.ODType, subType, request.channelid);
            packet.AddIntValue("ScanMode", (int)request.ScanMode);
            packet.AddValue("ScanName", request.ScanName);
            packet.AddValue("TaskID", request.TaskID);
            packet.AddIntValue("CreationTime", _now());
            if (request.RemediateScan)
            {
                packet.AddBooleanValue("RemediateScan", true);
                packet.AddBooleanValue("ScanInvokedByRemediationScanAPI", true);
                packet.AddValue("SourceScanID", request.GetValue("SourceScanID", ""));
            }

            return packet;
        }

        private static GenericPacket _scanStatus(AVScanRequestPacket request, AVUtils.ScanStatus status)
        {
            var response = _odPacket(AVScanner.SubTypeScannerResponse, request);
            response.Priority = Protocol.Priority.High;
            response.AddIntValue("ScanStatus", (int)status);
            response.Status = Protocol.Status.Running;
            response.Result = Protocol.Result.Succeeded;
            return response;
        }

        private static List<string> _scanTargets(AVScanRequestPacket request)
        {
            List<string> paths = request.GetScanPaths();
            if (paths.Count > 0)
            {
                return paths;
            }

            return (Environment.GetEnvironmentVariable("AVENGINE_SCAN_FOLDERS") ?? "")
                .Split(new[] { Path.PathSeparator }, StringSplitOptions.RemoveEmptyEntries).ToList();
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
                        // Linked folders are left out, so that a link loop can't hold the scan.
                        if ((File.GetAttributes(sub) & FileAttributes.ReparsePoint) == 0)
                        {
                            folders.Push(sub);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Warn($"AvEngineStub - cannot read {folder}: {ex.Message}");
                }
            }

            return files;
        }
    }
}
