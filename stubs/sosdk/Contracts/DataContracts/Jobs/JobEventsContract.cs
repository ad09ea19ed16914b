// Stand-in for the Infrascale agent SDK (SOS.SDK.dll, not served by any registry): SOS.SDK.Contracts.DataContracts.Jobs.JobEventsContract.
// The messages a job reported since the last report.
using SOS.SDK.Contracts.DataContracts.Enums;

namespace SOS.SDK.Contracts.DataContracts.Jobs
{
    public class JobEventsContract
    {
        public string JobId { get; set; }

        public SessionStateContract State { get; set; }

        public double ProgressPercentage { get; set; }

        public JobEventContract[] Events { get; set; }
    }
}
