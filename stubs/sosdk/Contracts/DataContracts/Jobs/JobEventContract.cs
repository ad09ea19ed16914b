// Stand-in for the Infrascale agent SDK (SOS.SDK.dll, not served by any registry): SOS.SDK.Contracts.DataContracts.Jobs.JobEventContract.
// One message a job reports.
using System;
using SOS.SDK.Contracts.DataContracts.Enums;

namespace SOS.SDK.Contracts.DataContracts.Jobs
{
    public class JobEventContract
    {
        public DateTime EventTime { get; set; }

        public JobEventMessageTypeContract MessageType { get; set; }

        public string Message { get; set; }
    }
}
