// Stand-in for the Infrascale agent SDK (SOS.SDK.dll, not served by any registry): SOS.SDK.Contracts.DataContracts.Requests.RunRecoveryJobRequest.
// Restores items (to their original place when RestoreDestination is empty).
using SOS.SDK.Contracts.DataContracts;
using SOS.SDK.Contracts.DataContracts.Enums;
using SOS.SDK.Contracts.DataContracts.Jobs.Recovery;

namespace SOS.SDK.Contracts.DataContracts.Requests
{
    public class RunRecoveryJobRequest
    {
        public IdentityContract Identity { get; set; }

        public RecoveryItemContract[] Items { get; set; }

        public string RestoreDestination { get; set; }

        public bool IncludePath { get; set; }

        public ConflictResolutionContract ConflictResolution { get; set; }
    }
}
