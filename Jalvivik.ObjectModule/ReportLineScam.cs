/*
 * Extends ReportLineEx2 with the scanned item's path and its UIFileType.
 */
using Jalvivik.Common;
using Jalvivik.ObjectModule.ScamDetector;

namespace Jalvivik.ObjectModule
{
    public class ReportLineScam : ReportLineEx2
    {
        public string ItemPath;
        public UIFileType UIFileType;
    }
}
