/*
 * Builds the packet that requests a restore. The restore type, feature and restore policy are kept
 * as named values on the inherited store. The static GetRestorePolicies wraps an item array in a
 * RestorePolicy. SetRestorePolicies stores that policy as JSON under the RestorePolicy key, and
 * the instance GetRestorePolicies deserializes it back.
 */
using System;
using System.Diagnostics.CodeAnalysis;


namespace Jalvivik.ObjectModule
{
    [ExcludeFromCodeCoverage]
    public class RestoreRequestPacket : GenericPacket
    {
        private Restore.RestoreRequest _restoreRequest = null;

        public Restore.RestoreType RestoreType
        {
            // Stored as the enum's integer; an absent key reads as RestoreType.Custom.
            get { return (Restore.RestoreType)GetIntValue("RestoreType", (int)Restore.RestoreType.Custom); }
            set { AddIntValue("RestoreType", (int)value); }
        }
        /// <summary>
        /// The constructor that takes a channel also marks the packet high priority. The
        /// parameterless one uses the fixed restore request channel and does not set Priority.
        /// </summary>
        public RestoreRequestPacket(string channelid)
        {
            Set(Protocol.Restore.Type, Protocol.Restore.SubTypeRestoreRequest, channelid);
            Priority = Protocol.Priority.High;
        }
        public RestoreRequestPacket()
        {
            Set(Protocol.Restore.Type, Protocol.Restore.SubTypeRestoreRequest, Protocol.Restore.RestoreRequestChannelID);
        }
        /// <summary>
        /// Backed only by a field holding a RestoreRequest; nothing here writes it into the
        /// packet's named values.
        /// </summary>
        public Restore.RestoreRequest BackupRequest { get { return _restoreRequest; } set { _restoreRequest = value; } }

        /// <summary>
        /// Returns AddValue's result, or false when serialization throws or gives an empty string.
        /// </summary>
        public bool SetRestorePolicies(Jalvivik.ObjectModule.Restore.RestorePolicy policies)
        {
            try
            {
                string data = Jalvivik.Common.NewtonsoftHelper.SerializesObject(policies);
                if (!string.IsNullOrEmpty(data))
                    return AddValue("RestorePolicy", data);
            }
            catch (Exception ex)
            {
                Jalvivik.Common.Logger.Instance.Error("Error - " + ex.Message);
            }
            return false;
        }

        public static Jalvivik.ObjectModule.Restore.RestorePolicy GetRestorePolicies(Restore.RestoreItem[] items)
        {
            try
            {
                Restore.RestorePolicy policy = new Restore.RestorePolicy();
                // The array is assigned as given, so a null or empty array becomes the policy's
                // Items unchanged.
                policy.Items = items;

                return policy;
            }
            catch (Exception ex)
            {
                Jalvivik.Common.Logger.Instance.Error("Error - " + ex.Message);
            }
            return new Restore.RestorePolicy();
        }
        public Restore.RestorePolicy GetRestorePolicies()
        {
            // Reads the RestorePolicy key, and deserializes an empty string when the key is
            // absent.
            return Jalvivik.Common.NewtonsoftHelper.DeserializeObject<Restore.RestorePolicy>(GetValue("RestorePolicy", ""));
        }

        public Net.FeatureType ScanFeatureType
        {
            get
            {
                // Stored by enum name; any parse failure, including a missing key, yields
                // UnknownFeature.
                try { return (Net.FeatureType)Enum.Parse(typeof(Net.FeatureType), GetValue("ScanFeatureType", "")); }
                catch (Exception) { }
                return Net.FeatureType.UnknownFeature;
            }

            set { AddValue("ScanFeatureType", value.ToString()); }
        }


    }  // end of class RestoreRequestPacket
}  // end of namespace
