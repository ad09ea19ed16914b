/*
 * Groups a title with the list of feature types it covers, which starts empty.
 */
using System.Collections.Generic;

namespace Jalvivik.ObjectModule.Net
{
    public class UnSecuredFeatures
    {
        public string Title;
        public List<Jalvivik.ObjectModule.Net.FeatureType> Features = new List<Jalvivik.ObjectModule.Net.FeatureType>();
    }
}
