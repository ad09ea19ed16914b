namespace Jalvivik.ObjectModule.WindowsAccounts
{
    /// <summary>
    /// State of a Windows account a family-protection profile is tied to; Missing when the
    /// account no longer exists on the machine.
    /// </summary>
    public enum WindowsMemberStatus
    {
        /// <summary>
        /// As the first member, Enabled is default(WindowsMemberStatus).
        /// </summary>
        Enabled,
        Disabled,
        Missing
    }
}
