// Stand-in for the Infrascale agent SDK (SOS.SDK.dll, not served by any registry): SOS.SDK.Contracts.DataContracts.Enums.JobEventMessageTypeContract.
// Kind of a job event message.

namespace SOS.SDK.Contracts.DataContracts.Enums
{
    public enum JobEventMessageTypeContract
    {
        Information,
        Warning,
        Error
    }
}
