namespace Jalvivik.ObjectModule.NotificationCenter
{
    /// <summary>
    /// Marks carried in a notification line's ExtraData, so the center can tell what a line is
    /// about.
    /// </summary>
    public enum NotificationExtraData
    {
        /// <summary>
        /// None is the first member, so an unset value (0) reads as None.
        /// </summary>
        None,
        ThreatDetected
    }
}
