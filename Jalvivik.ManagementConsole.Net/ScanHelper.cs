/*
 * Process-wide static helpers for scan clients. Resume records the resume time and raises
 * OnResume, which BaseScanClient subscribes to during each scan attempt. ResumedLately checks that
 * recorded time, and Resx fetches resource strings.
 */
using Jalvivik.ObjectModule.Net;
using System;
using System.ServiceModel;
using Jalvivik.Common;

namespace Jalvivik.ManagementConsole.Net
{
    public class ScanHelper
    {
        private static readonly object resumeTimeLock = new object();
        private static DateTime _lastResumeTime;

        private static DateTime LastResumeTime
        {
            get { lock (resumeTimeLock) return _lastResumeTime; }
            set { lock (resumeTimeLock) _lastResumeTime = value; }
        }

        /// <summary>
        /// Example with the default of 10: a resume 4 minutes ago gives true. If Resume was never
        /// called the time stays default, so the result is false.
        /// </summary>
        public static bool ResumedLately(int minutes = 10)
        {
            bool resumedRecently = LastResumeTime != default(DateTime)
                                       ? ((DateTime.Now - LastResumeTime).TotalMinutes < minutes)
                                       : false;

            if (resumedRecently)
                Logger.Instance.Warn(string.Format("ResumedLately identified: {0} < {1}", (DateTime.Now - LastResumeTime).TotalMinutes, minutes));

            return resumedRecently;
        }

        public delegate void onResume();
        public static event onResume OnResume = null;

        public static void Resume()
        {
            Logger.Instance.Warn("The Management Console is resuming...");

            LastResumeTime = DateTime.Now;

            if (OnResume != null)
            {
                try
                {
                    // Exceptions are swallowed, but one throwing subscriber also stops the later
                    // subscribers in the invocation list.
                    OnResume.Invoke();
                }
                catch (Exception) { }
            }
        }

        public static string Resx(string id, params object[] tags)
        {
            // With no tags the raw string is returned, so braces in it are not treated as format
            // placeholders.
            if (tags.Length == 0)
            {
                return ObjectModule.ResourceMgr.Instance.GetStringValue(id, "");
            }
            return string.Format(ObjectModule.ResourceMgr.Instance.GetStringValue(id, ""), tags);
        }
    }


}
