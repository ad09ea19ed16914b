// Stand-in for the Infrascale agent SDK (SOS.SDK.dll, not served by any registry): SOS.SDK.Contracts.Exceptions.NotSignedInException.
// Thrown when a call carries no valid signed-in identity.
using System;

namespace SOS.SDK.Contracts.Exceptions
{
    public class NotSignedInException : Exception
    {
        public NotSignedInException(string message) : base(message)
        {
        }
    }
}
