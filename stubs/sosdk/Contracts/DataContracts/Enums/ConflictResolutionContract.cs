// Stand-in for the Infrascale agent SDK (SOS.SDK.dll, not served by any registry): SOS.SDK.Contracts.DataContracts.Enums.ConflictResolutionContract.
// What a restore does with a file that already exists.

namespace SOS.SDK.Contracts.DataContracts.Enums
{
    public enum ConflictResolutionContract : byte
    {
        Overwrite,
        Skip,
        Rename
    }
}
