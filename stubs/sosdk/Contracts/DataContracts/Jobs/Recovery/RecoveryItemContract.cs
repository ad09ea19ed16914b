// Stand-in for the Infrascale agent SDK (SOS.SDK.dll, not served by any registry): SOS.SDK.Contracts.DataContracts.Jobs.Recovery.RecoveryItemContract.
// A backed-up item by its recovery path (machine name, then the original path); a folder when used as is.

namespace SOS.SDK.Contracts.DataContracts.Jobs.Recovery
{
    public class RecoveryItemContract
    {
        public string Path { get; set; }
    }
}
