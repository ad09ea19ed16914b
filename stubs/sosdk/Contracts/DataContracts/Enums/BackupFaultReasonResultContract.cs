// Stand-in for the Infrascale agent SDK (SOS.SDK.dll, not served by any registry): SOS.SDK.Contracts.DataContracts.Enums.BackupFaultReasonResultContract.
// Why a backup job failed; None when it did not.

namespace SOS.SDK.Contracts.DataContracts.Enums
{
    public enum BackupFaultReasonResultContract
    {
        None,
        OutOfQuota,
        JobFailed
    }
}
