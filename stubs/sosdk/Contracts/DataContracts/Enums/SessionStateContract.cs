// Stand-in for the Infrascale agent SDK (SOS.SDK.dll, not served by any registry): SOS.SDK.Contracts.DataContracts.Enums.SessionStateContract.
// State of a job session.

namespace SOS.SDK.Contracts.DataContracts.Enums
{
    public enum SessionStateContract
    {
        New,
        InProgress,
        Completed,
        Failure,
        Canceled
    }
}
