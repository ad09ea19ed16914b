/*
 * String codes for protection state: "0" off, "1" on and "2" snoozed. The checks use exact string
 * equality, so null, "01" or " 1" match none of them.
 */
using Jalvivik.ObjectModule.Net;
using Jalvivik.Common;

namespace Jalvivik.ObjectModule
{
    public static class Protection
    {
        public static string Off
        {
            get { return "0"; }
        }

        public static string On
        {
            get { return "1"; }
        }

        public static string Snooze
        {
            get { return "2"; }
        }

        public static bool IsOn(string val)
        {
            return val == Protection.On;
        }

        public static bool IsOff(string val)
        {
            return val == Protection.Off;
        }

        public static bool IsSnooze(string val)
        {
            return val == Protection.Snooze;
        }
    }
}
