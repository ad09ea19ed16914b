/*
 * One item in a scam scan request: its path and a deleteAfterScan flag.
 */
using Jalvivik.Common;
using static Jalvivik.ObjectModule.NewFeatureUIIndicator.NewFeatureUIIndicator;

namespace Jalvivik.ObjectModule.ScamDetector
{
    public class ScamItem
    {
        public string path;
        public bool deleteAfterScan;
    }
}
