// Stand-in for the Infrascale agent SDK (SOS.SDK.dll, not served by any registry): SOS.SDK.IInfrascaleClient.
// A connection to the backup agent and the calls it serves.
using SOS.SDK.Contracts;
using SOS.SDK.Contracts.DataContracts;
using System;

namespace SOS.SDK
{
    public interface IInfrascaleClient : IInfrascaleSdk
    {
        /// <summary>
        /// Raised when the agent finds an account's server token expired.
        /// </summary>
        event Action<IdentityContract> ServerAuthTokenExpired;

        bool IsConnected { get; }

        void Connect();

        void Disconnect();
    }
}
