/*
 * Adds a DaysOfHistory value to the task scheduler settings packet. One constructor passes type,
 * subtype and channel id to the base Set; the other passes a data string to GetPacket.
 */
using Jalvivik.Common;
using Jalvivik.ObjectModule.Common;
using Jalvivik.ObjectModule.WebFiltering;
using Jalvivik.ObjectModule.WindowsAccounts;
using Jalvivik.ObjectModule.Mailer;
using Jalvivik.ObjectModule.TaskSchedular;
using System.Security.AccessControl;
using Newtonsoft.Json;
using System.Collections.Concurrent;

namespace Jalvivik.ObjectModule.MyKids
{
    public class MyKidsTaskSchedularSetting : TaskSchedularSetting
    {
        public MyKidsTaskSchedularSetting(string _type, string _subType, string _channelid)
        {
            Set(_type, _subType, _channelid);
        }
        public MyKidsTaskSchedularSetting(string data)
        {
            GetPacket(data);
        }
        public int DaysOfHistory
        {
            get
            {
                // Falls back to 30 when no value is stored.
                return GetIntValue("DaysOfHistory", 30);
            }
            set
            {
                AddIntValue("DaysOfHistory", value);
            }
        }
    }


}
