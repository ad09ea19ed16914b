namespace Jalvivik.Common
{
    /// <summary>
    /// The SetupArgs queries in extension form, for callers that write them on the arguments
    /// (e.Args.GetForcedLang(), args.GetArgValue(...)); each hands over to SetupArgs.
    /// </summary>
    public static class SetupArgsExtensions
    {
        /// <summary>
        /// Each call passes the array straight through, so results for null or missing arguments
        /// are SetupArgs' own.
        /// </summary>
        public static string GetForcedLang(this string[] args)
        {
            return SetupArgs.GetForcedLang(args);
        }

        public static string GetArgValue(this string[] args, string arg)
        {
            return SetupArgs.GetArgValue(args, arg);
        }

        public static bool SupportShutdown(this string[] args)
        {
            return SetupArgs.SupportShutdown(args);
        }
    }
}
