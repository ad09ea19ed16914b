// Stand-in for the AV engine's definition updater, which reads the updater's high queue
// (Protocol.SMQueues.UpdaterHighQueueName):
//  - ControlCenter/AVSigUpdateRequest: asks the control center first whether updating is allowed
//    (Updater/IsEntitledRequest, answered with ControlCenter/IsEntitledResponse on this queue), then
//    reports its progress and ends with an Updater/AVSigUpdate packet, Completed and Succeeded, that
//    carries the new definitions version (SigVersion; one more than the last, kept in
//    Definitions.version beside the AV databases). A refused or cancelled update ends Failed.
//  - ControlCenter/CancelAVSigUpdateRequest: cancels the update running on its channel.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Jalvivik.Common;
using Jalvivik.ObjectModule;

namespace Jalvivik.Stubs.AvEngine
{
    public static partial class AvEngineStub
    {
        private const int UpdateStepMilliseconds = 500;
        private static readonly TimeSpan EntitlementWait = TimeSpan.FromSeconds(30);

        private class UpdateJob
        {
            public readonly ManualResetEvent Answered = new ManualResetEvent(false);
            public string IsEntitled = "0";
            public string Error = "";
            public volatile bool Cancelled;
        }

        // Channel -> update running on it (one at a time).
        private static readonly Dictionary<string, UpdateJob> _updates = new Dictionary<string, UpdateJob>();

        private static void _onDefinitionUpdate(GenericPacket request)
        {
            var job = new UpdateJob();
            lock (_updates)
            {
                string running = _updates.Keys.FirstOrDefault();
                if (running != null)
                {
                    new UpdaterPacket().SendAlreadyRunningPacket(Protocol.Updater.SubTypeAVSigUpdate, request.channelid, running, "A definition update is already running");
                    return;
                }

                _updates[request.channelid] = job;
            }

            new Thread(() => _update(request.channelid, job)) { IsBackground = true }.Start();
        }

        private static void _onCancelDefinitionUpdate(GenericPacket request)
        {
            lock (_updates)
            {
                UpdateJob job;
                if (_updates.TryGetValue(request.channelid, out job))
                {
                    job.Cancelled = true;
                }

                Logger.Instance.Trace($"AvEngineStub - cancel definition update {request.channelid}: {(job != null ? "cancelling" : "no update runs on this channel")}");
            }
        }

        private static void _onIsEntitledResponse(GenericPacket response)
        {
            UpdateJob job;
            lock (_updates)
            {
                _updates.TryGetValue(response.channelid, out job);
            }

            if (job != null)
            {
                job.IsEntitled = response.GetValue(Protocol.ControlCenter.IsEntitledValue, "0");
                job.Error = response.GetValue(Protocol.Result.ErrorMsg, "");
                job.Answered.Set();
            }
        }

        private static void _update(string channel, UpdateJob job)
        {
            string subType = Protocol.Updater.SubTypeAVSigUpdate;
            var packet = new UpdaterPacket();
            try
            {
                packet.SendProgressPacket(subType, channel, "Checking for new definitions", "0");
                var ask = new GenericPacket(Protocol.Updater.Type, Protocol.Updater.SubTypeIsEntitledRequest, channel);
                if (!_send(ask, true) || !job.Answered.WaitOne(EntitlementWait))
                {
                    packet.SendErrorPacket(subType, channel, "The control center did not answer");
                    return;
                }

                if (job.IsEntitled != "1")
                {
                    packet.SendErrorPacket(subType, channel, string.IsNullOrEmpty(job.Error) ? "Updating is not allowed" : job.Error);
                    return;
                }

                foreach (var step in new[] { Tuple.Create("Downloading definitions", "40"), Tuple.Create("Installing definitions", "80") })
                {
                    Thread.Sleep(UpdateStepMilliseconds);
                    if (job.Cancelled)
                    {
                        packet.SendErrorPacket(subType, channel, "The definition update was cancelled");
                        return;
                    }

                    packet.SendProgressPacket(subType, channel, step.Item1, step.Item2);
                }

                string version = _nextDefinitionsVersion();
                var done = new UpdaterPacket();
                done.Set(Protocol.Updater.Type, subType, channel);
                done.Status = Protocol.Status.Completed;
                done.Result = Protocol.Result.Succeeded;
                done.Progress = "100";
                done.DisplayMessage = $"Definitions updated to version '{version}'";
                done.Priority = Protocol.Priority.High;
                done.AddBooleanValue(Protocol.Val, true);
                done.AddValue("SigVersion", version);
                _send(done, true);
                Logger.Instance.Trace($"AvEngineStub - definition update {channel}: version {version}");
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error - " + ex.Message);
                packet.SendErrorPacket(subType, channel, ex.Message);
            }
            finally
            {
                lock (_updates)
                {
                    _updates.Remove(channel);
                }
            }
        }

        private static string _nextDefinitionsVersion()
        {
            string file = Path.Combine(Directories.GetAntiVirusDataBaseFolder(), "Definitions.version");
            int last;
            int.TryParse(File.Exists(file) ? File.ReadAllText(file).Trim() : "0", out last);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, (last + 1).ToString());
            return (last + 1).ToString();
        }
    }
}
