using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Net;

namespace Jalvivik.ManagementConsole.Net.Common
{
    /// <summary>
    /// Lets callers write feature.GetFeatureType(). The result is exactly what
    /// ExManagementConsoleServices.GetFeatureType returns for that value.
    /// </summary>
    public static class FeatureTypeExtensions
    {
        /// <summary>
        /// The feature as this console executable names it: suite consoles keep it, standalone
        /// consoles get their SA variant (ExManagementConsoleServices.GetFeatureType).
        /// </summary>
        public static FeatureType GetFeatureType(this FeatureType featureType)
        {
            return ExManagementConsoleServices.GetFeatureType(featureType);
        }
    }
}
