/*
 * Creates, checks and signals named wait events shared between processes. A named event counts as
 * active when OpenExisting with Modify rights succeeds. Per-session names append a session id from
 * ProcessHelper.GetAppSessionsIDs to a base name, so base Evt and session 3 give Evt3.
 * CreateNamedEvent applies the access rules from GetEveryoneSecurityHandle, so other accounts can
 * open and set the event.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace Jalvivik.Common
{
    public class Events
    {
        /// <summary>
        /// Opens an existing event and sets it. A null or empty name gives false, and a missing
        /// event or denied access is logged as a warning and also gives false.
        /// </summary>
        public static bool SignalNamedEvent(string name)
        {
            try
            {
                if (string.IsNullOrEmpty(name))
                {
                    return false;
                }

                using (EventWaitHandle eventToSignal = EventWaitHandle.OpenExisting(name, EventWaitHandleRights.Modify))
                {
                    return eventToSignal.Set();
                }
            }
            catch (Exception Ex)
            {
                Logger.Instance.Warn($"Exception - named event : '{name}' - {Ex.Message}", false);
            }

            return false;
        }

        /// <summary>
        /// Signals name plus id for each returned session. The result is true when at least one set
        /// succeeds, and false for no sessions or when listing throws.
        /// </summary>
        public static bool SignalAppsSessionsNamedEvent(string app, string name) 
        {
            bool result = false;
            try
            {
                List<int> sessionsIDs = ProcessHelper.GetAppSessionsIDs(app, true).ToList();

                foreach (int sessionID in sessionsIDs)
                    result |= SignalNamedEvent($"{name}{sessionID}");
            }
            catch (Exception e)
            {
                Logger.Instance.Warn($"SignalAppsSessionsNamedEvent app:" + app + ", name:" + name + ", Error - " + e.Message, false);
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Counts the sessions whose name-plus-id event opens; a failure listing sessions gives 0.
        /// </summary>
        public static int AppSessionsNamedEventActiveCount(string app, string name, bool distinct = true)
        {
            int result = 0;
            try
            {
                List<int> sessionsIDs = ProcessHelper.GetAppSessionsIDs(app, distinct).ToList();

                foreach (int sessionID in sessionsIDs)
                {
                    if (IsActive($"{name}{sessionID}"))
                        result++;
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Warn($"AppSessionsNamedEventActiveCount app:" + app + ", name:" + name + ", Error - " + e.Message, false);
            }
            Logger.Instance.Trace($"AppSessionsNamedEventActiveCount app:{app}, name:{name}, count:{result}");
            return result;
        }

        /// <summary>
        /// Return dictionaty (key:serssionID, value: IsActive)
        /// </summary>
        public static Dictionary<int, bool> IsAppSessionsNamedEventActive(string app, string name, bool distinct)
        {
            Dictionary<int, bool> results = new Dictionary<int, bool>();
            try
            {
                List<int> sessionsIDs = ProcessHelper.GetAppSessionsIDs(app,distinct).ToList();

                foreach (int sessionID in sessionsIDs)
                {
                    // A duplicate session id simply sets its entry again with the same value.
                    results[sessionID] = IsActive($"{name}{sessionID}");
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Warn($"IsAppSessionsNamedEventActive app:" + app + ", name:" + name + ", Error - " + e.Message, false);
            }
            Logger.Instance.Trace("IsAppSessionsNamedEventActive app:" + app + ", name:" + name + ": " + NewtonsoftHelper.SerializesObject(results));

            return results;
        }

        /// <summary>
        /// Only tests whether the event exists and can be opened with Modify; the handle is
        /// disposed at once and the signalled state is not read. A null or empty name, a missing
        /// event or denied access all give false.
        /// </summary>
        public static bool IsActive(string name)
        {
            try
            {
                if (string.IsNullOrEmpty(name))
                {
                    throw new ArgumentException("name is empty or null.");
                }

                using (EventWaitHandle.OpenExisting(name, EventWaitHandleRights.Modify))
                {
                    return true;
                }
            }
            catch (Exception Ex)
            {
                Logger.Instance.Trace($"Exception - named event : '{name ?? "_empty_"}' - {Ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Grants Synchronize and Modify, enough to wait on and set the event, to the World SID
        /// (Everyone) and to LocalSystem. Returns null if building the rules throws.
        /// </summary>
        public static EventWaitHandleSecurity GetEveryoneSecurityHandle()
        {
            try
            {
                EventWaitHandleSecurity ews = new EventWaitHandleSecurity();
                ews.AddAccessRule(new EventWaitHandleAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                                    EventWaitHandleRights.Synchronize | EventWaitHandleRights.Modify,
                                    AccessControlType.Allow));

                ews.AddAccessRule(new EventWaitHandleAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                                    EventWaitHandleRights.Synchronize | EventWaitHandleRights.Modify,
                                    AccessControlType.Allow));

                return ews;
            }
            catch (Exception e)
            {
                Logger.Instance.Error($"Error - {e.Message}");
            }

            return null;
        }

        /// <summary>
        /// Creates an auto-reset, initially unsignalled event, or opens it when the name already
        /// exists; in that case the given security is not applied and createdNew is not checked. On
        /// failure the result is null.
        /// </summary>
        public static EventWaitHandle CreateNamedEvent(String eventName)
        {
            EventWaitHandle result = null;
            try
            {
                bool createdNew;
                result = new EventWaitHandle(false, EventResetMode.AutoReset, eventName, out createdNew, GetEveryoneSecurityHandle());
            }
            catch (Exception Ex)
            {
                Logger.Instance.Error("CreateNamedEvent Error - '" + (eventName ?? "NullOrEmpty") + "' , " + Ex.Message);
            }

            return result;
        }
    }
}
