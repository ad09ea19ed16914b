/*
 * Holds the updater policy settings, an on/off flag and an interval in minutes, which start as
 * enabled and 15. Get exposes them as string pairs. Set reads them from the attributes.updates
 * node of a policy JSON, stores them in memory and then writes both to scheduler registry values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Jalvivik.ObjectModule.Common;
using Jalvivik.ObjectModule.Net;


namespace Jalvivik.ObjectModule.SMB.Policies
{
    public class Updater
    {
        private bool _enabled;
        private int _updateIntervalMin;

        public Updater()
        {
            this.Enabled = true;
            this._updateIntervalMin = 15;
        }

        /// <summary>
        /// Get policy in Key/value pairs format
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, string> Get()
        {
            // With the defaults this yields enabled = "true" and updateIntervalMin = "15"; the
            // bool is lowercased to match JSON literals.
            try {
                return new Dictionary<string, string>()
                {
                { "enabled", this.Enabled.ToString().ToLower() },
                { "updateIntervalMin", this.UpdateIntervalMin.ToString() }
                };
            } catch (Exception e) {
              Jalvivik.Common.Logger.Instance.Error("Updater Get Error - " + e.Message, false);
            }
            return null;
        }
        /// <summary>
        /// Set in-memory updater data using a policy string
        /// </summary>
        /// <param name="policyContent">updater policy string</param>
        /// <returns>true on success, false on failure</returns>
        public bool Set(string policyContent)
        {
            var result = true;
            try {
                if (string.IsNullOrEmpty(policyContent)){
                    throw new ArgumentNullException("policyContent cannot be NULL.");
                }

                var policyJSON = new JsonTextReader(new StringReader(policyContent)) { DateParseHandling = DateParseHandling.None };
                JObject policyObject = JObject.Load(policyJSON);

                // Either cast throws if its key is missing or cannot be converted. The catch then
                // returns false, but a field assigned before the throw keeps its new value.
                this.Enabled = (bool)policyObject["attributes"]["updates"]["enabled"];
                this.UpdateIntervalMin = (int)policyObject["attributes"]["updates"]["updateIntervalMin"];

                // Enabled is stored as DWORD 1 or 0. result is ANDed with each registry write, so
                // one failed write makes Set return false even though the in-memory values are
                // already updated.
                result &= Jalvivik.Common.RegHelper.SetDwordValue(Jalvivik.Common.GlobalVar.SchedulerRootKey, Jalvivik.Common.GlobalVar.UpdaterOnOffRegVal, Convert.ToUInt32(this.Enabled ? 1 : 0));
                // Convert.ToUInt32 throws OverflowException for a negative interval, so Set lands
                // in the catch and returns false after the on/off value has already been written.
                result &= Jalvivik.Common.RegHelper.SetDwordValue(Jalvivik.Common.GlobalVar.SchedulerRootKey, Jalvivik.Common.GlobalVar.UpdaterIntervalMinRegVal, Convert.ToUInt32(this.UpdateIntervalMin));
                
                return result;
            } catch (Exception e) {
              Jalvivik.Common.Logger.Instance.Error("Updater Set Error - " + e.Message, false);
            }
            return false;
        }

        public bool Enabled { get => _enabled; set => _enabled = value; }
        public int UpdateIntervalMin { get => _updateIntervalMin; set => _updateIntervalMin = value; }
    }
}
