/*
 * Reads a quarantine reply: the json constructor loads the packet, and GetQurantineIDs decodes the
 * JSON string list stored under QuarantineIDs.
 */
using System.Collections.Generic;
using Jalvivik.Common;

namespace Jalvivik.ObjectModule
{
    public class AVQuarantineResponsePacket : GenericPacket
    {
        public AVQuarantineResponsePacket()
            : base()
        {

        }

        public AVQuarantineResponsePacket(string json)
            : base(json)
        {
            this.GetPacket(json);
        }

        public List<string> GetQurantineIDs()
        {
            string idsJson = this.GetValue("QuarantineIDs", "");
            // A missing or empty QuarantineIDs value gives a new empty list instead of a decode
            // attempt.
            if (string.IsNullOrEmpty(idsJson) == false)
                return NewtonsoftHelper.DeserializeObject<List<string>>(idsJson, true);
            else
                return new List<string>();
        }
    }
}
