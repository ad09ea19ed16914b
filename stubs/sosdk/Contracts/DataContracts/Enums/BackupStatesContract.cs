// Stand-in for the Infrascale agent SDK (SOS.SDK.dll, not served by any registry): SOS.SDK.Contracts.DataContracts.Enums.BackupStatesContract.
// State of an online backup job.

namespace SOS.SDK.Contracts.DataContracts.Enums
{
    public enum BackupStatesContract
    {
        Preparing,
        InProgress,
        Paused,
        Canceled,
        Completed
    }
}
