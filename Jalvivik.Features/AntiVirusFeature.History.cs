using System;
using System.Collections.Generic;
using Jalvivik.DAL;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Features;

namespace Jalvivik.Features
{
    public partial class AntiVirusFeature : BaseFeature
    {
        /// <summary>
        /// The antivirus history is the update history (definitions and product): the stored updater
        /// packets the update-history page reads, newest first; data is the number of records.
        /// </summary>
        public override List<string> GetHistoryRecords(string data)
        {
            // The data string is handed to the DAL unchanged. No parsing or range check of the
            // record count happens here.
            return ProductDAL.GetAVUpdateHistoryEvents(data);
        }

        /// <summary>
        /// The engine is installed by setup with the product; as UnInstall, not served here.
        /// </summary>
        public override bool Install(string channelid, out string errorMsg)
        {
            errorMsg = string.Empty;
            // Always throws, so neither the bool result nor errorMsg ever reaches a caller.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Scans run asynchronously through ScanNow; their results come back through the queues.
        /// </summary>
        public override ReportLineEx ScanNowSync(string channelid, string data)
        {
            // Always throws. Callers must go through ScanNow and read the results from the queues.
            throw new NotSupportedException();
        }
    }
}
