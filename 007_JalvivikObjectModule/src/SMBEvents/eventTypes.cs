namespace Jalvivik.ObjectModule.SMBEvents
{
    /// <summary>
    /// Kinds of event containers sent to the business telemetry; the name is the container's
    /// "type".
    /// </summary>
    public enum eventTypes
    {
        webFilteringEvents,
        entitlements,
        features
    }
}
