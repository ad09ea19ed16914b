namespace Jalvivik.ObjectModule.SMBEvents
{
    /// <summary>
    /// Kinds of SMB telemetry records; the name is sent as the record's type.
    /// </summary>
    public enum eventTypes
    {
        /// <summary>
        /// Renaming a member changes the type text that is sent.
        /// </summary>
        products,
        features,
        entitlements,
        webFilteringEvents,
        machines,
        malwareDetections
    }
}
