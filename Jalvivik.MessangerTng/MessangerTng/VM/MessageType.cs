/*
 * Lists the kinds of message or dialog, with Unknown as the zero value.
 */
namespace Jalvivik.MessangerTng.VM
{
    public enum MessageType
    {
        Unknown, 
        IPM,
        IPMV2,
        AuthProtal,
        UpdateRebootDialog,
        MessageDialog,
        MessageDialogWithCounter

    }
}
