using Jalvivik.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;

namespace Jalvivik.ObjectModule.SMB.Policies
{
    /// <summary>
    /// The notifications part of the provider policy: the level of notifications shown. Set
    /// stores the level under the product key (Protocol.ControlCenter.NotificationLevel).
    /// </summary>
    public class Notifications
    {
        public string Level { get; set; }

        public Notifications()
        {
            // Starts from CommonHelper's current level, so Get works before any Set.
            Level = CommonHelper.GetNotificationsLevel();
        }

        /// <summary>
        /// Get policy in Key/value pairs format
        /// </summary>
        public Dictionary<string, string> Get()
        {
            try
            {
                return new Dictionary<string, string>()
                {
                    { "level", Level }
                };
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Notifications Get Error - " + e.Message, false);
            }
            // Callers get null only when building the dictionary throws.
            return null;
        }

        /// <summary>
        /// Takes attributes.notifications.level from the policy and stores it.
        /// </summary>
        public bool Set(string policyContent)
        {
            try
            {
                if (string.IsNullOrEmpty(policyContent))
                {
                    // Empty text goes through the catch and returns false, like malformed JSON.
                    throw new ArgumentNullException("policyContent cannot be NULL.");
                }
                var policyJSON = new JsonTextReader(new StringReader(policyContent)) { DateParseHandling = DateParseHandling.None };
                JObject policyObject = JObject.Load(policyJSON);
                // A missing attributes or notifications node makes the next index throw and
                // returns false; a missing level yields null.
                Level = (string)policyObject["attributes"]["notifications"]["level"];
                // Level is already updated, so a failed registry write returns false but keeps the
                // new value in memory.
                return RegHelper.SetValue(GlobalVar.ProductRootKey, Protocol.ControlCenter.NotificationLevel, Level);
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Notifications Set Error - " + e.Message, false);
            }
            return false;
        }
    }
}
