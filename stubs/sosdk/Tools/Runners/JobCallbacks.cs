// Stand-in for the Infrascale agent SDK (SOS.SDK.dll, not served by any registry): shared part of the job
// runners in SOS.SDK.Tools.Runners. A callback that throws ends only that report, not the job.
using SOS.SDK.Contracts.DataContracts.Enums;
using SOS.SDK.Contracts.DataContracts.Jobs;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOS.SDK.Tools.Runners
{
    internal static class JobCallbacks
    {
        public static void Raise<T>(Action<T> callback, T report)
        {
            if (callback == null)
            {
                return;
            }
            try
            {
                callback(report);
            }
            catch (Exception)
            {
                // the report is dropped, the job goes on
            }
        }

        /// <summary>
        /// Sends the messages gathered since the last report and empties the list.
        /// </summary>
        public static void RaiseEvents(Action<JobEventsContract> callback, string jobId, SessionStateContract state, double percentage, List<JobEventContract> events)
        {
            if (events.Count == 0)
            {
                return;
            }
            Raise(callback, new JobEventsContract { JobId = jobId, State = state, ProgressPercentage = percentage, Events = events.ToArray() });
            events.Clear();
        }

        public static JobEventContract Event(JobEventMessageTypeContract type, string message)
        {
            return new JobEventContract { EventTime = DateTime.Now, MessageType = type, Message = message };
        }

        public static double Percentage(long done, long total, long doneCount, long totalCount)
        {
            if (total > 0)
            {
                return Math.Min(100d, done * 100d / total);
            }
            return totalCount > 0 ? doneCount * 100d / totalCount : 100d;
        }
    }
}
