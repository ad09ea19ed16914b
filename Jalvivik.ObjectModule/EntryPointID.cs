namespace Jalvivik.ObjectModule
{
    /// <summary>
    /// Names of the service entry points that pass themselves as the "by" of entitlement and
    /// notification-level checks.
    /// </summary>
    public enum EntryPointID
    {
        /// <summary>
        /// As the only member, it has the value zero, which is the enum's default.
        /// </summary>
        ShouldGenerateEnableProtectionIPM
    }
}
