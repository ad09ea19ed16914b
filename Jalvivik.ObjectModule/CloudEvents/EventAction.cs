/*
 * Lifecycle states reported for a cloud event, numbered explicitly from Invalid at zero.
 */
using Jalvivik.Common;

namespace Jalvivik.ObjectModule.CloudEvents
{
    public enum EventAction
    {
        Invalid = 0,
        Received = 1,
        Presented = 2,
        Dismissed = 3,
        Clicked = 4,
        Failed = 5
    }
}
