/*
 * One row of the remediation list, made of an issue key, a display title, error text, a status and
 * the feature the issue belongs to.
 */
using Jalvivik.ObjectModule.Net;

namespace Jalvivik.ManagementConsole.VM
{
    public class SecureNowIssue
    {
        public string IssueID { get; set; }
        public string IssueTitle { get; set; }
        public string IssueError { get; set; }
        public SecureNowIssueStatus IssueStatus { get; set; }
        public FeatureType FeatureType { get; set; }
    }
}
