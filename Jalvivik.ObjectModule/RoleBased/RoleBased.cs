/*
 * Nests an access-level enum whose values rise from view-only to full access.
 */
using Jalvivik.Common;

namespace Jalvivik.ObjectModule.RoleBased
{
    public class RoleBased
    {
        public enum AccessRight
        {
            ViewOnly = 0,
            AuthenticationRequired = 1,
            Full = 2
        }
    }
}
