// Stand-in for the Infrascale agent SDK (SOS.SDK.dll, not served by any registry): SOS.SDK.Contracts.DataContracts.AccountInfoContract.
// What the agent knows of the signed-in account.

namespace SOS.SDK.Contracts.DataContracts
{
    public class AccountInfoContract
    {
        public string Login { get; set; }

        public string SecurityType { get; set; }

        public string Email { get; set; }

        public bool SendEmailReport { get; set; }

        public long AccountSize { get; set; }

        public long UsedSpace { get; set; }

        public bool IsBackupBlockedDueToAccountOverQuota { get; set; }

        public string CurrentBackupServerName { get; set; }

        public string CurrentUploadServerName { get; set; }

        public int EntityId { get; set; }

        public bool HasConfiguredExchangeBackupset { get; set; }

        public bool HasConfiguredMsSqlBackupset { get; set; }
    }
}
