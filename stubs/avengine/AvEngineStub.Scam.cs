// Stand-in for the AV engine's scam check (AMRT): ControlCenter/ScamScanRequest on the scanner queue.
// The item (a file, or the text / URL itself when it names no file) counts as scam when it holds the
// EICAR test string or one of the lines of the file AVENGINE_SCAM_LIST (URLs or texts, one a line,
// compared without case). The answer is a Scam/ScamScanResponse or Scam/SafeScanResponse on the
// request's channel, with the score, the item and the line that matched as its factor.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Jalvivik.Common;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.ScamDetector;

namespace Jalvivik.Stubs.AvEngine
{
    public static partial class AvEngineStub
    {
        private static void _onScamScan(GenericPacket packet)
        {
            var watch = Stopwatch.StartNew();
            var request = new ScamScanRequestPacket();
            request.GetPacket(packet.ToJson());
            string item = request.ScamItems.FirstOrDefault()?.path ?? "";
            bool isFile = File.Exists(item);
            string content = isFile ? File.ReadAllText(item) : item;
            string match = content.Contains(_eicar) ? MalwareName : _scamList().FirstOrDefault(line => content.IndexOf(line, StringComparison.OrdinalIgnoreCase) >= 0);

            var answer = new GenericPacket(request.ToJson());
            answer.Set(Protocol.Scam.Type, match != null ? Protocol.Scam.SubTypeScamScanResponse : Protocol.Scam.SubTypeSafeScanResponse, request.channelid);
            answer.AddIntValue("Score", (int)(match != null ? ScamStatus.Scam : ScamStatus.Safe));
            answer.AddIntValue("ScamScanRetCode", (int)ScamRetCode.ScamSuccess);
            answer.AddValue("ItemPath", item);
            answer.AddIntValue("FileSizeBytes", isFile ? (int)new FileInfo(item).Length : content.Length);
            answer.AddIntValue("ScanTimeSec", (int)watch.Elapsed.TotalSeconds);
            answer.AddIntValue("CreationTime", _now());
            answer.AddValue("ScanOutputJson", NewtonsoftHelper.SerializesObject(new
            {
                data = new
                {
                    scan = new { id = request.channelid, channel = isFile ? "file" : "text" },
                    factors = new { items = match != null ? new[] { new { description = match } } : new object[0] }
                }
            }));
            answer.Status = Protocol.Status.Completed;
            answer.Result = Protocol.Result.Succeeded;
            answer.Priority = Protocol.Priority.High;
            _send(answer, true);
            Logger.Instance.Trace($"AvEngineStub - scam check {request.channelid}: {(match != null ? "scam, " + match : "safe")}");
        }

        private static IEnumerable<string> _scamList()
        {
            string list = Environment.GetEnvironmentVariable("AVENGINE_SCAM_LIST");
            return string.IsNullOrEmpty(list) || !File.Exists(list)
                ? new string[0]
                : File.ReadAllLines(list).Select(line => line.Trim()).Where(line => line.Length > 0);
        }
    }
}
