/*
 * Holds a packet's three header fields (type, subtype, channel id) and answers case-insensitive
 * questions about them, each under a lock on the instance. GetHeader clears the header and then
 * fills it from a JSON string, and ToJson turns the instance into a document; both are virtual for
 * derived packets.
 */
using Jalvivik.Common;
using System;
using System.Linq;

namespace Jalvivik.ObjectModule
{
    public class BasePacket
    {
        public string type = String.Empty;
        public string subtype = String.Empty;
        public string channelid = String.Empty;

        public void Set(string Type, string Subtype, string ChannelID)
        {
            // Every member locks the instance itself. GetValue calls IsTypeOf and the others while
            // it already holds that lock, which works because C# locks are re-entrant for the same
            // thread.
            lock (this)
            {
                this.type = Type;
                this.subtype = Subtype;
                this.channelid = ChannelID;
            }
        }

        public bool IsTypeOf(string Type)
        {
            lock (this)
            {
                // Both sides go through ToLower, so "Chat" and "chat" match.
                return type.ToLower() == Type.ToLower() ? true : false;
            }
        }

        public bool IsEventOf(string Type, string SubType)
        {
            lock (this)
            {
                return type.ToLower() == Type.ToLower() && subtype.ToLower() == SubType.ToLower();
            }
        }

        public bool IsEventsOf(string[] Type, string SubType)
        {
            lock (this)
            {
                try
                {
                    // FindAll keeps the array entries whose lower-case form equals this type. For
                    // {"a","B"} with type "b" and a matching subtype, one entry survives and the
                    // result is true. A null array or a null entry throws, and the catch logs it
                    // and then falls through to false.
                    String[] res = Array.FindAll(Type, s => s.ToLower() == type.ToLower());
                    return (res != null && res.Count() > 0 && subtype.ToLower() == SubType.ToLower());
                }
                catch (Exception e)
                {
                    Logger.Instance.Error("Error - " + e.Message);
                }
            }

            return false;
        }

        public bool IsSubTypeOf(string SubType)
        {
            lock (this)
            {
                return subtype.ToLower() == SubType.ToLower() ? true : false;
            }
        }

        public bool IsSubTypesOf(System.Collections.Generic.IEnumerable<string> subTypes)
        {
            lock (this)
            {
                return subTypes.Any(s => subtype.ToLower() == s.ToLower());
            }
        }

        public bool IsChannelOf(string ChannelID)
        {
            lock (this)
            {
                // The null-conditional turns a null ChannelID into null, so the comparison gives
                // false instead of throwing.
                return channelid.ToLower() == ChannelID?.ToLower() ? true : false;
            }
        }

        public void Reset()
        {
            lock (this)
            {
                type = subtype = channelid = string.Empty;
            }
        }

        public virtual bool GetHeader(string json)
        {
            // Clearing first means a failed parse leaves every field empty rather than keeping the
            // previous header.
            Reset();

            BasePacket packet = SerializationHelper.FromJSON<BasePacket>(json);
            if (packet == null)
            {
                return false;
            }

            lock (this)
            {
                type = packet.type;
                subtype = packet.subtype;
                channelid = packet.channelid;
            }

            return true;
        }

        public string GetValue(string key, string _default = "")
        {
            string val = _default;
            lock (this)
            {
                // The checks run type, then subtype, then channel, and the first match decides.
                if (IsTypeOf(key))
                {
                    val = Protocol.Header.Type;
                }
                else if (IsSubTypeOf(key))
                {
                    val = Protocol.Header.SubType;
                }
                else if (IsChannelOf(key))
                {
                    val = Protocol.Header.ChannelID;
                }
            }

            return val;
        }

        public virtual string ToJson()
        {
            string json = string.Empty;
            lock (this)
            {
                json = SerializationHelper.ToJsonDocument(this);
            }
            return json;
        }
    }
}
