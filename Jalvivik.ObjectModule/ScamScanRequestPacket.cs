/*
 * Request packet asking for a scam scan. The items are carried as a single JSON string value under
 * "ScamItems", and the content source is carried as an int. The sending constructor sets the
 * control-center scan type and channel, then stamps this process as the invoker, records the
 * requester and marks the packet high priority.
 */
using Jalvivik.Common;
using System;
using System.Collections.Generic;
using Jalvivik.ObjectModule.ScamDetector;

namespace Jalvivik.ObjectModule
{
    public class ScamScanRequestPacket : GenericPacket
    {
        public List<ScamItem> ScamItems
        {
            get
            {
                // Each read builds a new list from the stored string, so edits to a returned list
                // are lost unless the list is assigned back through the setter.
                string strScamItems = GetValue("ScamItems", "");
                if (!string.IsNullOrEmpty(strScamItems))
                {
                    return NewtonsoftHelper.DeserializeObject<List<ScamItem>>(strScamItems);
                }
                // A missing or empty value yields an empty list instead of null.
                return new List<ScamItem>();                
            }
            set
            {
                AddValue("ScamItems", NewtonsoftHelper.SerializesObject(value)); 
            }
        }
        /// <summary>
        /// Stored as an int under the same "UIFileType" key that ScamScanResponsePacket reads back.
        /// </summary>
        public UIFileType UIFileType
        {
            set
            {
                AddIntValue("UIFileType", (int) value); 
            }
        }

        public ScamScanRequestPacket()
        {
            //Construction for packets received
        }
        // Construction for packets sent
        public ScamScanRequestPacket(string channelid, string requestedBy)
        {
            Set(Protocol.ControlCenter.Type, Protocol.ControlCenter.ScamScanRequest, channelid);
            SetInvokerPID();  // default will get our pid.  gui should override..
            ScanRequestedBy = requestedBy;
            Priority = Protocol.Priority.High;
        }
    }
}
