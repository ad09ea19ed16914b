namespace Jalvivik.Common
{
    /// <summary>
    /// The name the Jalvivik.Common callers write for the suite's one logger,
    /// Jalvivik.Common.Net35.Logger: Instance is that logger's instance.
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// Forwarded on each read, so both names always reach the same logger.
        /// </summary>
        public static Net35.Logger Instance => Net35.Logger.Instance;

        public static string GetExceptionStringDump(System.Exception ex)
        {
            return Net35.Logger.GetExceptionStringDump(ex);
        }
    }
}
