using System;
using System.Collections.Generic;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Features;

namespace Jalvivik.Features
{
    public partial class AntiVirusFeature : BaseFeature
    {
        /// <summary>
        /// The antivirus history is the product update history (definitions and engine), the same
        /// records the telemetry and the update-history page read.
        /// </summary>
        public override List<string> GetHistoryRecords(string data)
        {
            return _getProductUpdateHistoryRecords(_productType, data);
        }

        /// <summary>
        /// The engine is installed by setup with the product; as UnInstall, not served here.
        /// </summary>
        public override bool Install(string channelid, out string errorMsg)
        {
            errorMsg = string.Empty;
            throw new NotSupportedException();
        }

        /// <summary>
        /// Scans run asynchronously through ScanNow; their results come back through the queues.
        /// </summary>
        public override ReportLineEx ScanNowSync(string channelid, string data)
        {
            throw new NotSupportedException();
        }
    }
}
