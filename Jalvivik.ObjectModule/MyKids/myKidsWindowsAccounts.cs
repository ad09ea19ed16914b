/*
 * Wraps a received packet whose stored value for subtype is a JSON list of WindowsMember accounts.
 * The constructor passes the packet to GetPacket, and Get deserializes that list, returning an
 * empty list when reading it throws.
 */
using Newtonsoft.Json.Linq;
using Jalvivik.Common;
using Jalvivik.ObjectModule.WindowsAccounts;
using System;
using System.Collections.Generic;

namespace Jalvivik.ObjectModule.MyKids
{
    public class myKidsWindowsAccounts : GenericPacket
    {
        public myKidsWindowsAccounts(string packet)
        {
            GetPacket(packet);
        }

        public List<WindowsMember> Get()
        {
            try
            {
                return NewtonsoftHelper.DeserializeObject<List<WindowsMember>>(this.GetStored(subtype));
            }
            catch (Exception e)
            {
                Jalvivik.Common.Logger.Instance.Error("Error - " + e.Message);
            }
            return new List<WindowsMember>();
        }
    }
}
