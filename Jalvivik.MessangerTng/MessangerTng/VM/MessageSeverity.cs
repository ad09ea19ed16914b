/*
 * Lists the severity levels a message can carry, from None upward.
 */
namespace Jalvivik.MessangerTng.VM
{
    public enum MessageSeverity
    {
        None,
        OK,
        Attention,
        Problem,
        VPN_Attention

    }
}
