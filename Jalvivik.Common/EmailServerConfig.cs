namespace Jalvivik.Common
{
    /// <summary>SMTP ports of the suite's mail sender (SSL, then plain).</summary>
    public static class EmailServerConfig
    {
        /// <summary>
        /// Kept as strings; callers that need a number must parse them.
        /// </summary>
        public const string PORT = "465";
        public const string NON_SSL_PORT = "25";
    }
}
