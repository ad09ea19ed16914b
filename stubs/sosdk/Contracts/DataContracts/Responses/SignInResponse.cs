// Stand-in for the Infrascale agent SDK (SOS.SDK.dll, not served by any registry): SOS.SDK.Contracts.DataContracts.Responses.SignInResponse.
// The session of a signed-in account.
using SOS.SDK.Contracts.DataContracts;

namespace SOS.SDK.Contracts.DataContracts.Responses
{
    public class SignInResponse
    {
        public IdentityContract Identity { get; set; }

        public string ServerAuthToken { get; set; }
    }
}
