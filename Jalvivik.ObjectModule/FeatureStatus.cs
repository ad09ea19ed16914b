/*
 * Describes the security state of one feature: whether it is secured, and which remediation
 * commands, each paired with a report line, are pending. Adding a command, or assigning a
 * non-empty list, marks the feature not secured. Only the constructors and the IsSecured setter
 * set it back to secured. HasChanged compares two statuses by the secured flag and the remediation
 * entries. FeatureStatistics wraps a status with timestamps and overview data.
 */
using Jalvivik.ObjectModule.Net;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Jalvivik.ObjectModule
{
    [Serializable]
    public class FeatureStatus : EventArgs
    {
        private FeatureType _featureType;
        private bool _isSecured;
        private bool _isWarnedOnly, _secureNowIsRunning, _silentAlert;

        private List<KeyValuePair<RemediationCommand, ReportLine>> _remediationList;
        private bool _requestConsoleRefreshNow;
        private int _daysToExpiration;

        /// <summary>
        /// Leaves the remediation list null and IsSecured false, so RemediationList must be
        /// assigned before Add is called.
        /// </summary>
        public FeatureStatus()
        {
            _daysToExpiration = Int32.MaxValue;
        }

        public FeatureStatus(FeatureType featureType)
        {
            _daysToExpiration = Int32.MaxValue;
            // UnknownFeature is not stored, so the field keeps its default.
            if (featureType != FeatureType.UnknownFeature)
                _featureType = featureType;

            _isSecured = true;
            _remediationList = new List<KeyValuePair<RemediationCommand, ReportLine>>();
            _secureNowIsRunning = _silentAlert = false;
            _requestConsoleRefreshNow = false;
        }

        public FeatureStatus(bool secured, FeatureType featureType = FeatureType.UnknownFeature)
        {
            _daysToExpiration = Int32.MaxValue;
            if (featureType != FeatureType.UnknownFeature)
                _featureType = featureType;

            _isSecured = secured;
            _remediationList = new List<KeyValuePair<RemediationCommand, ReportLine>>();
            _secureNowIsRunning = _silentAlert = false;
        }

        /// <summary>
        /// The remediation list is copied into a new list, so adding to one does not change the
        /// other. A null source list stays null. The running, silent and warned flags are reset,
        /// and DaysToExpiration starts over at Int32.MaxValue.
        /// </summary>
        public FeatureStatus(FeatureStatus featureStat)
        {
            _daysToExpiration = Int32.MaxValue;
            _isSecured = featureStat.IsSecured;

            _featureType = featureStat._featureType;
            if (featureStat.RemediationList != null)
                _remediationList = new List<KeyValuePair<RemediationCommand, ReportLine>>(featureStat.RemediationList);
            _secureNowIsRunning = _silentAlert = IsWarnedOnly = false;
            _requestConsoleRefreshNow = featureStat._requestConsoleRefreshNow;
        }

        /// <summary>
        /// A change in IsSecured or in list length counts as changed. After that, differences are
        /// checked in both directions, but Except works on sets, so order and repeats are ignored
        /// once the counts match. For example, [A,A,B] and [A,B,B] compare as unchanged, while
        /// [A,A] and [A,B] do not. An exception, such as from a null list, is logged and reported
        /// as no change.
        /// </summary>
        public bool HasChanged(FeatureStatus otherStatus)
        {
            try
            {
                // compare status of the instances
                if (IsSecured != otherStatus.IsSecured)
                {
                    return true;
                }
                if (RemediationList.Count() != otherStatus.RemediationList.Count())
                {
                    return true;
                }
                IEnumerable<KeyValuePair<RemediationCommand, ReportLine>> hasChanged = RemediationList.Except(otherStatus.RemediationList);
                IEnumerable<KeyValuePair<RemediationCommand, ReportLine>> hasChanged2 = otherStatus.RemediationList.Except(RemediationList);
                if (hasChanged.Any() || hasChanged2.Any())
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                Jalvivik.Common.Logger.Instance.Error($"HasChanged Error - {ex.Message}");
            }

            return false;
        }

        #region Methods

        public void Clear()
        {
            if (_remediationList != null)
                _remediationList.Clear();
        }

        public void Add(RemediationCommand cmd)
        {
            // The report line takes its reason from RemediationUtils for this feature type, with
            // high severity.
            RemediationList.Add(new KeyValuePair<RemediationCommand, ReportLine>(cmd, new ReportLine(RemediationUtils.GetRemediationReason(cmd, _featureType), "", ReportSeverity.High, false, "", "", false, false, true, "")));
            IsSecured = false;
        }

        public void Add(RemediationCommand cmd, ReportLine reportLine)
        {
            RemediationList.Add(new KeyValuePair<RemediationCommand, ReportLine>(cmd, reportLine));
            IsSecured = false;
        }

        /// <summary>
        /// Keeps the first entry for each command and drops the rest, whatever their report lines.
        /// Assigning through the property marks a non-empty result as not secured, and any error
        /// leaves the list as it was.
        /// </summary>
        public void Distinct()
        {
            try
            {
                // distinct on command type only
                RemediationList = RemediationList.GroupBy(x => x.Key).Select(g => g.First()).ToList();
            }
            catch
            {
            }
        }

        #endregion Methods

        #region Properties

        public bool IsSecured
        {
            get { return _isSecured; }
            set { _isSecured = value; }
        }

        public bool IsWarnedOnly
        {
            get { return _isWarnedOnly; }
            set { _isWarnedOnly = value; }
        }

        public bool SecureNowIsRunning
        {
            get { return _secureNowIsRunning; }
            set { _secureNowIsRunning = value; }
        }

        public bool SilentAlert
        {
            get { return _silentAlert; }
            set { _silentAlert = value; }
        }

        // list of remediation commands. a non-empty list sets IsSecured to false
        public List<KeyValuePair<RemediationCommand, ReportLine>> RemediationList
        {
            get { return _remediationList; }
            set
            {
                // Assigning null throws from Count(). An empty list leaves IsSecured as it was
                // rather than setting it true.
                _remediationList = value;
                if (_remediationList.Count() > 0)      // there are remediation commands to run = not secure
                {
                    _isSecured = false;
                }
            }
        }

        public FeatureType FeatureType
        {
            get { return _featureType; }
            set { _featureType = value; }
        }

        public bool RequestConsoleRefreshNow
        {
            get { return _requestConsoleRefreshNow; }
            set { _requestConsoleRefreshNow = value; }
        }

        /// <summary>
        /// Every constructor starts this at Int32.MaxValue.
        /// </summary>
        public int DaysToExpiration
        {
            get { return _daysToExpiration; }
            set { _daysToExpiration = value; }
        }

        #endregion Properties
    }

    [Serializable]
    public class FeatureStatistics
    {
        /// <summary>
        /// Returns whatever OMCommon.Clone produces for this instance, typed as object.
        /// </summary>
        public object Clone()
        {
            return Common.OMCommon.Clone(this);
        }

        public FeatureType Type { get; set; }
        public DateTime LastUpdateTime { get; set; }
        public DateTime LastSecureTime { get; set; }
        public FeatureStatus Status { get; set; }
        public List<string> OverviewData { get; set; }
        public string ROI { get; set; }
    }
}
