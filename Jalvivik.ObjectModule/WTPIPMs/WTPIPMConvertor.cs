/*
 * Maps a textual state to a ReportSeverity, ignoring case; any unknown state is logged as an error
 * and falls back to Normal.
 */
namespace Jalvivik.ObjectModule.WTPIPMs
{
    public class WTPIPMConvertor
    {
        public static ReportSeverity Severity(string state)
        {
            // ToLower runs before any check, so a null state throws here instead of reaching the
            // default branch.
            switch (state.ToLower())
            {
                case "ok":
                    return ReportSeverity.Normal;
                case "warning":
                // Both spellings give Medium.
                case "warn":
                    return ReportSeverity.Medium;
                case "critical":
                    return ReportSeverity.High;
                // For example "unknown" writes an error log entry and still returns Normal.
                default:
                    Jalvivik.Common.Logger.Instance.Write(Jalvivik.Common.LogTag.Error, "WTPIPMConvertor AgentSeverity - Unsupported WTP IPM state: " + state, true);
                    return ReportSeverity.Normal;
            }
        }
    }
}
