// Stand-in for the Infrascale agent SDK (SOS.SDK.dll, not served by any registry): SOS.SDK.Contracts.DataContracts.Requests.UpdateServerAuthTokenRequest.
// Hands the agent a new server token for an account.

namespace SOS.SDK.Contracts.DataContracts.Requests
{
    public class UpdateServerAuthTokenRequest
    {
        public string AccountLogin { get; set; }

        public string NewServerAuthToken { get; set; }
    }
}
