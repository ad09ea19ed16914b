/*
 * Tracks, per protection feature, when protection was turned off and when the user was last
 * alerted. The record is stored as JSON under the value name ProtectionStatusAlerter in that
 * feature's registry root key. Each setter loads the record, changes part of it and writes the
 * whole record back. ShouldAlert answers yes only when alerts are not muted, both times are set,
 * and at least five days have passed since the last alert. DateTime.MinValue ticks mark a time as
 * not set.
 */
using System;

using Jalvivik.Common;

namespace Jalvivik.ObjectModule
{
    public class ProtectionStatusAlerter
    {
        /// <summary>
        /// These public fields form the stored JSON, so renaming one stops existing stored records
        /// from filling it.
        /// </summary>
        public Net.FeatureType FeatureType;
        public long LastDisableTime;
        public long LastAlertTime;
        public bool DontShowNextTime;

        public ProtectionStatusAlerter()
        {
            FeatureType = Net.FeatureType.UnknownFeature;
            LastDisableTime = LastAlertTime = DateTime.MinValue.Ticks;
            DontShowNextTime = false;
        }

        public ProtectionStatusAlerter(Net.FeatureType featureType)
        {
            FeatureType = featureType;
            LastDisableTime = LastAlertTime = DateTime.MinValue.Ticks;
            DontShowNextTime = false;
        }

        /// <summary>
        /// Only AntiVirus, MalwarePlugin and VPN have a storage key; any other feature gets "",
        /// which the load and save helpers treat as unsupported.
        /// </summary>
        private static string _getFeatureReg(Net.FeatureType featureType)
        {
            if (featureType == Net.FeatureType.AntiVirusFeature)
                return GlobalVar.AntiVirusRootKey;
            else if (featureType == Net.FeatureType.MalwarePluginFeature)
                return GlobalVar.MalwarePluginRootKey;
            else if (featureType == Net.FeatureType.VPNFeature)
                return GlobalVar.VPNRootKey;
            else
                return "";
        }

        /// <summary>
        /// Gives back a fresh record for the feature, with times unset and alerts not muted, when
        /// the feature has no key or reading or parsing fails. The serialized fresh record is
        /// passed to RegHelper.GetValue along with the key and value name.
        /// </summary>
        public static ProtectionStatusAlerter _loadFeatureObject(Net.FeatureType featureType)
        {
            try
            {
                string featureRegRootKey = _getFeatureReg(featureType);
                if (string.IsNullOrEmpty(featureRegRootKey))
                {
                    Logger.Instance.Error(string.Format("ProtectionOffAlerter _loadFeatureObject Error, Feature: {0} is not supported.", featureType), true);
                    return new ProtectionStatusAlerter(featureType);
                }
                string regValue =
                    RegHelper.GetValue(featureRegRootKey, "ProtectionStatusAlerter", NewtonsoftHelper.SerializesObject(new ProtectionStatusAlerter(featureType)));
                return NewtonsoftHelper.DeserializeObject<ProtectionStatusAlerter>(regValue, true, false);
            }
            catch (Exception excp)
            {
                Logger.Instance.Error("ProtectionStatusAlerter _loadFeatureObject Error:" + excp.Message, true);
            }
            return new ProtectionStatusAlerter(featureType);
        }
        /// <summary>
        /// Writes the entire record, so each load-modify-save replaces every field; for an
        /// unsupported feature it logs and writes nothing.
        /// </summary>
        private static void _saveFeatureObject(ProtectionStatusAlerter protectionDisabledAlerter)
        {
            try
            {
                string featureRegRootKey = _getFeatureReg(protectionDisabledAlerter.FeatureType);
                if (string.IsNullOrEmpty(featureRegRootKey))
                {
                    Logger.Instance.Error(string.Format("ProtectionOffAlerter _saveFeatureObject Error, Feature: {0} is not supported.", protectionDisabledAlerter.FeatureType), true);
                    return;
                }
                RegHelper.SetValue(featureRegRootKey, "ProtectionStatusAlerter", NewtonsoftHelper.SerializesObject(protectionDisabledAlerter));
            }
            catch (Exception excp)
            {
                Logger.Instance.Error("ProtectionStatusAlerter _saveFeatureObject Error:" + excp.Message, true);
            }
        }
        /// <summary>
        /// Stamps both times with now so ShouldAlert's not-set test passes. Because the interval is
        /// measured from LastAlertTime, ShouldAlert then answers no until five days after this
        /// call.
        /// </summary>
        public static void SetProtectionDisabled(Net.FeatureType featureType)
        {
            try
            {
                Logger.Instance.Warn(String.Format("ProtectionStatusAlerter SetProtectionDisabled invoked, featureType:{0}", featureType), false);
                ProtectionStatusAlerter _protectionStatusAlerter = _loadFeatureObject(featureType);
                var _now = DateTime.Now;
                _now = _now.ToLocalTime();
                _protectionStatusAlerter.LastDisableTime = _protectionStatusAlerter.LastAlertTime = _now.Ticks; // alert immediately after disabled
                _saveFeatureObject(_protectionStatusAlerter);
            }
            catch (Exception excp)
            {
                Logger.Instance.Error(String.Format("ProtectionStatusAlerter SetProtectionDisabled Error:{0}, featureType:{1}", excp.Message, featureType), true);
            }
        }

        /// <summary>
        /// Resets both times to MinValue, so ShouldAlert answers no until the next
        /// SetProtectionDisabled; the stored DontShowNextTime is kept.
        /// </summary>
        public static void SetProtectionEnabled(Net.FeatureType featureType)
        {
            try
            {
                Logger.Instance.Warn(String.Format("ProtectionStatusAlerter SetProtectionEnabled invoked, featureType:{0}", featureType), false);
                ProtectionStatusAlerter _protectionStatusAlerter = _loadFeatureObject(featureType);
                var _now = DateTime.MinValue;
                _protectionStatusAlerter.LastDisableTime = _protectionStatusAlerter.LastAlertTime = _now.Ticks;// reset ticket
                _saveFeatureObject(_protectionStatusAlerter);
            }
            catch (Exception excp)
            {
                Logger.Instance.Error(String.Format("ProtectionStatusAlerter SetProtectionEnabled Error:{0}, featureType:{1}", excp.Message, featureType), true);
            }
        }

        /// <summary>
        /// Moves only LastAlertTime, restarting the five-day wait. If protection was never
        /// disabled, LastDisableTime stays MinValue and ShouldAlert still answers no.
        /// </summary>
        public static void SetAlerted(Net.FeatureType featureType)
        {
            try
            {
                Logger.Instance.Warn(String.Format("ProtectionStatusAlerter SetAlerted invoked, featureType:{0}", featureType), false);
                ProtectionStatusAlerter _protectionStatusAlerter = _loadFeatureObject(featureType);
                var _now = DateTime.Now;
                _now = _now.ToLocalTime();
                _protectionStatusAlerter.LastAlertTime = _now.Ticks;
                _saveFeatureObject(_protectionStatusAlerter);
            }
            catch (Exception excp)
            {
                Logger.Instance.Error(String.Format("ProtectionStatusAlerter SetAlerted Error:{0}, featureType:{1}", excp.Message, featureType), true);
            }
        }

        /// <summary>
        /// No other method here clears this flag, so once it is true ShouldAlert answers no until
        /// this is called with false.
        /// </summary>
        public static void SetDontShowNextTime(Net.FeatureType featureType, bool bVal)
        {
            try
            {
                Logger.Instance.Warn(String.Format("ProtectionStatusAlerter SetDontShowNextTime invoked, featureType:{0}", featureType), false);
                ProtectionStatusAlerter _protectionStatusAlerter = _loadFeatureObject(featureType);
                _protectionStatusAlerter.DontShowNextTime = bVal;
                _saveFeatureObject(_protectionStatusAlerter);
            }
            catch (Exception excp)
            {
                Logger.Instance.Error(String.Format("ProtectionStatusAlerter SetDontShowNextTime Error:{0}, featureType:{1}", excp.Message, featureType), true);
            }
        }
        /// <summary>
        /// Checks in order: the mute flag, then either time unset, then days elapsed since
        /// LastAlertTime. If the last alert was at noon, noon five days later gives TotalDays 5.0
        /// and yes, while 11:00 that day gives about 4.96 and no. Errors are logged and answered
        /// no.
        /// </summary>
        public static bool ShouldAlert(Net.FeatureType featureType)
        {
            try
            {
                ProtectionStatusAlerter _protectionStatusAlerter = _loadFeatureObject(featureType);
                if (_protectionStatusAlerter.DontShowNextTime)
                {
                    return false;// Don't alert once more if user defined so
                }
                if (_protectionStatusAlerter.LastDisableTime == DateTime.MinValue.Ticks || _protectionStatusAlerter.LastAlertTime == DateTime.MinValue.Ticks)
                {
                    return false; // protection on or alerted before don't alert.
                }
                bool _shouldAlert = ((DateTime.Now.ToLocalTime() - new DateTime(_protectionStatusAlerter.LastAlertTime)).TotalDays >= _alertDaysInterval);
                Logger.Instance.Write(_shouldAlert ? LogTag.Warning : LogTag.Info, string.Format("ProtectionStatusAlerter ShouldAlert : {0}, featureType:{1}.", _shouldAlert ? "Yes" : "No", featureType), false);
                return _shouldAlert;
            }
            catch (Exception excp)
            {
                Logger.Instance.Error(String.Format("ProtectionStatusAlerter ShouldAlert Error:{0}, featureType:{1}", excp.Message, featureType), true);
            }
            return false;
        }
        /// <summary>
        /// Compared with &gt;= against fractional days, so exactly five days is enough.
        /// </summary>
        private static double _alertDaysInterval = 5;  // Alert once in every 5 days.
    }
}
