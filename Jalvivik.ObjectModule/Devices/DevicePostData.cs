/*
 * Holds one device's id, name, status and image URL, plus an ordered list of key/value detail
 * pairs that starts empty rather than null.
 */
using System.Collections.Generic;

using Newtonsoft.Json;

using Jalvivik.Common;
using Jalvivik.ObjectModule.Common;
using Jalvivik.ObjectModule.DynamicFeatures;

namespace Jalvivik.ObjectModule.Devices
{
    public class DevicePostData    
    {
        public string DeviceId;
        public string Name;
        public string Status;
        public string ImageUrl;

        public List<KeyValuePair<string, string>> Details = new List<KeyValuePair<string, string>>();
    }
}
