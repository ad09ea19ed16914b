/*
 * Holds one summary entry's description in prefix, main and postfix parts, with its ReportEntry
 * and a details command.
 */
using System;
using Jalvivik.ObjectModule.Reports;
using Jalvivik.Common;

namespace Jalvivik.ManagementConsole.VM.Security
{
    public class SecuritySummaryRecord
    {
        public String DescriptionPrefix { get; set; }
        public String Description { get; set; }
        public String DescriptionPostFix { get; set; }

        public ReportEntry item { get; set; }
        public System.Windows.Input.ICommand btnDetails_Click { get; set; }
    }
}
