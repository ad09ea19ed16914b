namespace Jalvivik.Privacy
{
    /// <summary>
    /// Severity passed to the log callback.
    /// </summary>
    public enum LogTag
    {
        Debug,
        Trace,
        Warning,    // Something could not be completed: Recovable
        Error       // Process failed
    }
}
