// Stand-in for the AV engine: the Windows services AMRT/WRSVC that read the on-demand scanner's
// shared-memory queue (Protocol.SMQueues.ODListenerQueueName), and the definition updater that reads
// the updater's high queue (UpdaterHighQueueName). It answers into the control center's queues
// (ControlCenterHigh/LowQueueName), each answer computed from its request. One handler per request
// subtype (the tables below), each in the file of its job:
//  - AvEngineStub.Scan.cs: scan requests, their suspend / resume / stop, and remediation scans.
//  - AvEngineStub.Quarantine.cs: quarantine requests (snapshot, restore, delete, quarantine).
//  - AvEngineStub.Updater.cs: the definition update and its cancel (updater queue).
//  - AvEngineStub.Session.cs: the session token features ask for before they use the engine.
//  - AvEngineStub.Scam.cs: scam checks.
//  - AvEngineStub.Settings.cs: the scanner settings and the exclusions a scan skips.
// Only the EICAR test string is detected; there are no signatures.
//
// While it runs it plays the Windows services AMRT and WRSVC: a file per service, holding its process
// id, in ServiceHelper.GetPlayedServicesFolder(), so the features see them running.
//
// Run: mono AvEngineStub.exe   (prints "AvEngineStub listening on <queues>" when ready; stops when
// its standard input closes or a line is read). Queues and folders come from the suite's settings
// (JALVIVIK_SMIPCFolder, JALVIVIK_DataFolder...); its own settings are environment variables:
// AVENGINE_SCAN_FOLDERS (folders a scan without paths, quick or full, walks) and AVENGINE_SCAM_LIST
// (a file of URLs / texts that a scam check counts as scam).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using Jalvivik.Common;
using Jalvivik.ObjectModule;
using AVScanner = Jalvivik.ObjectModule.Protocol.AVScanner;

namespace Jalvivik.Stubs.AvEngine
{
    public static partial class AvEngineStub
    {
        // Written in two halves so that this source does not hold the whole test signature.
        private static readonly string _eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD" + "-ANTIVIRUS-TEST-FILE!$H+H*";
        private const string MalwareName = "EICAR-Test-File";
        private const int MaxScannedFileBytes = 1024 * 1024;

        private static readonly string[] _playedServices = { "AMRT", "WRSVC" };

        // Requests on the scanner queue, by subtype.
        private static readonly Dictionary<string, Action<GenericPacket>> _scannerHandlers = new Dictionary<string, Action<GenericPacket>>(StringComparer.OrdinalIgnoreCase)
        {
            { Protocol.ControlCenter.AVScanRequest, _onScanRequest },
            { Protocol.ControlCenter.SuspendScanRequest, _onSuspendScan },
            { Protocol.ControlCenter.ResumeScanRequest, _onResumeScan },
            { Protocol.ControlCenter.StopScanRequest, _onStopScan },
            { Protocol.ControlCenter.QuarantineRequest, _onQuarantineRequest },
            { Protocol.Tuneup.SubTypeGetPCMaticToken, _onGetSessionToken },
            { Protocol.Tuneup.SubTypeReleasePCMaticToken, _onReleaseSessionToken },
            { Protocol.ControlCenter.ScamScanRequest, _onScamScan },
            { AVScanner.SubTypeGetSettingsRequest, _onGetSettings },
            { AVScanner.SubTypeSetSettingsRequest, _onSetSettings },
            { AVScanner.SubTypeAddExcludeRequest, _onAddExclude },
            { AVScanner.SubTypeGetExcludeRequest, _onGetExclude },
            { Protocol.Generic.OnSettingsChangeRequest, _onSettingsChange },
        };

        // Requests on the updater queue, by subtype.
        private static readonly Dictionary<string, Action<GenericPacket>> _updaterHandlers = new Dictionary<string, Action<GenericPacket>>(StringComparer.OrdinalIgnoreCase)
        {
            { Protocol.Updater.SubTypeAVSigUpdateRequest, _onDefinitionUpdate },
            { Protocol.Updater.SubTypeAVSigUpdateCancelRequest, _onCancelDefinitionUpdate },
            { Protocol.ControlCenter.SubTypeIsEntitledResponse, _onIsEntitledResponse },
        };

        public static int Main(string[] args)
        {
            var scanner = new SMIPC();
            var updater = new SMIPC();
            if (!scanner.Create2(SMIPC.Endpoint.Server, Protocol.SMQueues.ODListenerQueueName, Protocol.SMQueues.ODListenerQueueSizeBytes, (channel, data) => _dispatch(_scannerHandlers, data)) ||
                !updater.Create2(SMIPC.Endpoint.Server, Protocol.SMQueues.UpdaterHighQueueName, Protocol.SMQueues.UpdaterQueueSizeBytes, (channel, data) => _dispatch(_updaterHandlers, data)))
            {
                Console.Error.WriteLine("AvEngineStub: cannot open its queues");
                return 1;
            }

            _onSettingsChange(null);
            _announce(true);
            Console.WriteLine("AvEngineStub listening on " + Protocol.SMQueues.ODListenerQueueName + " and " + Protocol.SMQueues.UpdaterHighQueueName);
            Console.Out.Flush();
            Console.In.ReadLine();
            _announce(false);
            scanner.Close();
            updater.Close();
            return 0;
        }

        private static void _dispatch(Dictionary<string, Action<GenericPacket>> handlers, string data)
        {
            try
            {
                var packet = new GenericPacket(data);
                if (packet.IsSavedPacket)
                {
                    packet = GenericPacket.Load(packet.GetValue(Protocol.ReservedSavedPacketFilePath, ""), packet.GetBooleanValue(Protocol.ReservedContentEncrypted, false), true) ?? packet;
                }

                Action<GenericPacket> handler;
                if (handlers.TryGetValue(packet.subtype ?? "", out handler))
                {
                    handler(packet);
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

        // Plays the engine's Windows services while it runs (see ServiceHelper).
        private static void _announce(bool running)
        {
            try
            {
                string folder = ServiceHelper.GetPlayedServicesFolder();
                Directory.CreateDirectory(folder);
                foreach (string service in _playedServices)
                {
                    string file = Path.Combine(folder, service);
                    if (running)
                    {
                        File.WriteAllText(file, Process.GetCurrentProcess().Id.ToString());
                    }
                    else
                    {
                        File.Delete(file);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error - " + ex.Message);
            }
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

        private static int _now()
        {
            return CommonHelper.DateTimeToTimeT(DateTime.Now);
        }

        private static bool _send(GenericPacket packet, bool high)
        {
            bool sent = high
                ? packet.WriteOnceW(Protocol.SMQueues.ControlCenterHighQueueName, Protocol.SMQueues.ControlCenterHighQueueSizeBytes, packet.channelid)
                : packet.WriteOnceW(Protocol.SMQueues.ControlCenterLowQueueName, Protocol.SMQueues.ControlCenterLowQueueSizeBytes, packet.channelid);
            if (!sent)
            {
                Logger.Instance.Warn($"AvEngineStub - {packet.subtype} not sent, control center queue is not open");
            }

            return sent;
        }
    }
}
