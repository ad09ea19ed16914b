/*
 * Builds a high-priority quarantine request for the control center. The constructor sets the
 * packet's type, subtype and channel, and stores the request kind as an integer under RequestType.
 * Callers then add item IDs and optional flags before sending. Item IDs always travel as one
 * JSON-serialized string list under the IDs key, whether the caller names specific items or uses
 * one of the all-items setters.
 */
using System;
using System.Collections.Generic;
using Jalvivik.Common;

namespace Jalvivik.ObjectModule
{
    //********************************************************
    // Antivirus quarantine request packet.
    //********************************************************
    public class AVQuarantineRequestPacket : GenericPacket
    {
        /// <summary>
        /// Values are sent as their integers under RequestType, so these numbers are part of the
        /// wire format; 0 is Invalid.
        /// </summary>
        public enum QMRequestType
        {
            Invalid = 0,
            SnapShot = 1,
            Restore = 2,
            Delete = 3,
            Quarantine = 4,
            DeleteExpired = 5
        }

        public AVQuarantineRequestPacket(QMRequestType requestType, string channelID)
            : base()
        {
            this.Set(Protocol.ControlCenter.Type,
                     Protocol.ControlCenter.QuarantineRequest,
                     channelID);

            AddValue(Protocol.Priority.Type, Protocol.Priority.High);
            AddIntValue("RequestType", (int)requestType);
        }

        /// <summary>
        /// Writes a list that holds only GlobalVar._any_ and leaves RequestType as the constructor
        /// set it. SetRestoreAllItems writes the same IDs value, so only RequestType tells the two
        /// requests apart.
        /// </summary>
        public void SetDeleteAllItems()
        {
            List<string> IDStrlist = new List<string> { GlobalVar._any_ };

            this.AddValue("IDs", NewtonsoftHelper.SerializesObject(IDStrlist));
        }

        public void SetRestoreAllItems()
        {
            List<string> IDStrlist = new List<string> { GlobalVar._any_ };

            this.AddValue("IDs", NewtonsoftHelper.SerializesObject(IDStrlist));
        }

        /// <summary>
        /// Overwrites the RequestType given to the constructor before storing the IDs.
        /// </summary>
        public void SetIDsToManage(QMRequestType requestType, List<string> IDs)
        {
            this.AddIntValue("RequestType", (int)requestType);
            SetIDsToManage(IDs);
        }

        public void SetIDsToManage(List<string> IDs)
        {
            int requestType = this.GetIntValue("RequestType", 0);
            this.AddValue("IDs", NewtonsoftHelper.SerializesObject(IDs));
        }

        /// <summary>
        /// Write-only: the flag can be set on an outgoing request but cannot be read back through
        /// this class.
        /// </summary>
        public bool CheckExistsOnly
        {
            set
            {
                this.AddBooleanValue("CheckExistsOnly", value);
            }
        }

		public bool OnRestoreExcludeTemporary
        {
            set
            {
                this.AddBooleanValue(Protocol.AVScanner.OnRestoreExcludeTemporary, value);
            }
            get
            {
                return this.GetBooleanValue(Protocol.AVScanner.OnRestoreExcludeTemporary, false);
            }
        }
    }
}
