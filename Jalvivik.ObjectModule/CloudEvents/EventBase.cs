/*
 * Common fields for every cloud event: build, platform, locale, product and timing data. The
 * constructor runs for each subclass and sets devEvent from the local debug setting or the
 * dev-build flag, which replaces the false initializer.
 */
using System;

namespace Jalvivik.ObjectModule.CloudEvents
{
    public class EventBase 
    {
        public int type;
        public string version;
        public string platform;
        public string cpuArchitecture;
        public string os;
        public DateTime timeUtc;
        public DateTime expirationTimeUtc;
        public string lang;
        public string country;
        public string state;
        public string productName;
        public bool devEvent = false;

        public EventBase()
        {
            devEvent = LocalConfig.Instance.DebugEnv || Jalvivik.Common.GlobalVar.bDevBuild;
        }
    }

}
