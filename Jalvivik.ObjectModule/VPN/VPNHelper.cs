/*
 * Support code for the VPN feature. It provides an assembly-resolve handler that loads two IPC
 * libraries from beside the branded VPN app, localized names for network categories, and status
 * tests used before a connect or disconnect. VPNPipeTracker is a set of development-build
 * diagnostics. It keeps pipe events and connection times in static lists under one lock, and shows
 * them by launching the suite's messenger as the logged-on user with a message-dialog command
 * line. ShowNow shows one message at once; AddEvent only records, and ShowResults later shows
 * everything recorded.
 */
using System;
using System.Collections.Generic;
using Jalvivik.Common;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using Jalvivik.ObjectModule.Net;
using Newtonsoft.Json.Linq;
using System.Linq;

namespace Jalvivik.ObjectModule.VPN
{
    public class VPNHelper
    {
        /// <summary>
        /// Handler shaped for AppDomain.AssemblyResolve. It returns a loaded assembly for
        /// IPC.Client.Lib or IPC.Core, and null for any other name or on any failure, which leaves
        /// the request unresolved. The VPN app path is checked before the name, so while the app is
        /// missing every resolve request, whatever its name, is logged as Fatal and returns null.
        /// </summary>
        public static Assembly ResolveAssembly(object sender, ResolveEventArgs args)
        {
            try
            {
                string vpnAppPath = CommonHelper.GetBrandPureVPNAppLauchPath();

                if (!File.Exists(vpnAppPath))
                {
                    throw new Exception("vpnAppPath:" + vpnAppPath + " does not exist.");
                }

                // Keeps only the simple name from the requested display name and appends .dll, so
                // a request whose simple name is IPC.Core becomes IPC.Core.dll. The comparison
                // below lowercases both sides, so case does not matter.
                string assemblyFileName = new AssemblyName(args.Name).Name + ".dll";

                if (assemblyFileName.ToLower() != ("IPC.Client.Lib.dll").ToLower() && assemblyFileName.ToLower() != ("IPC.Core.dll").ToLower())
                {
                    // Unknwon asembly
                    return null;
                }

                // The libraries are looked for in an IPCClient folder next to the VPN app's
                // executable, not in this process's folder.
                string assemblyPath = Path.Combine(Path.GetDirectoryName(vpnAppPath), "IPCClient", assemblyFileName);

                if (File.Exists(assemblyPath))
                {
                    Assembly loadedAssembly = Assembly.LoadFrom(assemblyPath);

                    if (loadedAssembly != null)
                    {
                        // Enforce strong-namend too.
                        if(!CommonHelper.IsAssemblyStrongNamed(loadedAssembly))
                        {
                            Logger.Instance.Fatal("VPNManager ResolveAssembly - assemblyPath:" + assemblyPath + " doesn't have strong name.");
                            return null;
                        }
                        Logger.Instance.Trace("VPNManager ResolveAssembly - assemblyPath:" + assemblyPath + " was loaded successfully");
                        return loadedAssembly;
                    }
                    else
                    {
                        Logger.Instance.Error("VPNManager ResolveAssembly - Failed to load assemblyPath..");
                    }
                }
                else
                {
                    Logger.Instance.Error("VPNManager ResolveAssembly - assemblyPath:" + assemblyPath + " does not exist.");
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Fatal("VPNManager ResolveAssembly - Error:" + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Builds a map from category to display text by walking every NetworkCategoryType value in
        /// the order Enum.GetValues returns them, which is by underlying value. Home, Office,
        /// Public and Other each get their own resource string.
        /// </summary>
        public static Dictionary<NetworkCategoryType, string> GetNetworkCategories()
        {
            Dictionary<NetworkCategoryType, string> categories = new Dictionary<NetworkCategoryType, string>();

            try
            {
                Array values = Enum.GetValues(typeof(NetworkCategoryType));

                foreach (NetworkCategoryType value in values)
                {
                    if (value == NetworkCategoryType.NetworkCategoryHome)
                    {
                        categories[value] = ResourceMgr.Instance.GetStringValue("JID_WIFI_CategoryHome", "");
                        continue;
                    }

                    if (value == NetworkCategoryType.NetworkCategoryOffice)
                    {
                        categories[value] = ResourceMgr.Instance.GetStringValue("JID_WIFI_CategoryOffice", "");
                        continue;
                    }

                    if (value == NetworkCategoryType.NetworkCategoryPublic)
                    {
                        categories[value] = ResourceMgr.Instance.GetStringValue("JID_WIFI_CategoryPublic", "");
                        continue;
                    }

                    if (value == NetworkCategoryType.NetworkCategoryOther)
                    {
                        categories[value] = ResourceMgr.Instance.GetStringValue("JID_WIFI_CategoryOther", "");
                        continue;
                    }

                    // Any other value first gets the Public text, then the throw ends the loop.
                    // The catch logs it and the method still returns the map, so that value keeps
                    // the Public text and every value after it is left out.
                    categories[value] = ResourceMgr.Instance.GetStringValue("JID_WIFI_CategoryPublic", "");
                    throw new Exception(string.Format("Check why {0} is not supported.", value));
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("VPNTypes Error:" + ex.Message, true);
            }

            return categories;
        }

        /// <summary>
        /// Unknown, NotInstalled and InternalError count as bad; every other status does not.
        /// </summary>
        public static bool IsBadVPNStatus(VPNStatus vpnStatus)
        {
            if (vpnStatus == VPNStatus.Unknown || vpnStatus == VPNStatus.NotInstalled || vpnStatus == VPNStatus.InternalError)    
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// True only for Connecting, Connected, Disconnecting and Disconnected. None of these is a
        /// bad status, so the first test only returns false early for the bad ones and never
        /// changes the result for these four.
        /// </summary>
        public static bool VPNConnectDisconnectConditionMet(VPNStatus vpnStatus)
        {
            if (IsBadVPNStatus(vpnStatus))
            {
                return false;
            }
            
            if (vpnStatus == VPNStatus.Connecting || vpnStatus == VPNStatus.Connected || vpnStatus == VPNStatus.Disconnecting || vpnStatus == VPNStatus.Disconnected)
            {
                return true;
            }

            return false;
        }
        
        /// <summary>
        /// Static diagnostic store: _events and _connectionTime last for the whole process, and no
        /// method here removes entries. Each method works only in development builds (ShowNow also
        /// when forced), swallows all exceptions, and holds _lock while it launches the messenger.
        /// </summary>
        public static class VPNPipeTracker
        {

            static List<string> _events = new List<string>();
            static List<DateTime> _connectionTime = new List<DateTime>();
            
            static object _lock = new object();

            public static void AddConnctedTime(DateTime time)
            {
                if (GlobalVar.bDevBuild)
                {
                    try
                    {

                        lock (_lock)
                        {

                            // Times are compared with DateTime equality, so the same instant
                            // reported twice is recorded once, and the repeat returns before any
                            // dialog is launched.
                            if (_connectionTime.Contains(time))
                            {
                                return;
                            }

                            _connectionTime.Add(time);

                            ReportSeverity rs = ReportSeverity.Normal;
                            // The whole list so far, not just the new time, is serialized to JSON
                            // as the dialog message, so each new time shows the full history.
                            string messageDialogMsg = NewtonsoftHelper.SerializesObject(_connectionTime);
                            {
                                string messengerPath = Path.Combine(Directories.GetSuiteInstallFolder(), GlobalVar.MessengerName);
                                messengerPath = Path.Combine(messengerPath);

                                // Messenger command line in this order: the show-dialog switch,
                                // then the message between two GlobalVar._slash markers, then the
                                // subtitle switch with its text wrapped the same way, then the
                                // switches for no single-instance check and no slide animation,
                                // and last the severity switch with its value. ShowNow and
                                // ShowResults build the same layout.
                                string args = string.Format("{0} {1}{2}{3} {4} {5}{6}{7} {8} {9} {10} {11}",
                                    SetupArgs.showMessageDialog,
                                    GlobalVar._slash,
                                    messageDialogMsg,
                                    GlobalVar._slash,
                                    SetupArgs.messageDialogSubTitle,
                                    GlobalVar._slash,
                                    "Connection time over time:",
                                    GlobalVar._slash,
                                    SetupArgs.noSingleInstacneCheck,
                                    SetupArgs.noSlideAnimation,
                                    SetupArgs.ReportSeverity,
                                    rs);

                                int icres;

                                // The launch runs while _lock is held, so other tracker calls wait
                                // until it returns.
                                ProcessHelper.ExecuteAsLoggedUserEx(messengerPath, args, 0, out icres, true);
                            }

                        }
                    }
                    catch { }
                }
            }

            public static void AddEvent(string msg, bool final = false)
            {
                if (GlobalVar.bDevBuild)
                {
                    try
                    {
                        string timestamp;

                        // The stamp is local time, day first, with seven fractional-second digits.
                        DateTime now = DateTime.Now;
                        now = now.ToLocalTime();
                        timestamp = now.ToString("dd/MM/yyyy HH:mm:ss.fffffff");

                        lock (_lock)
                        {
                            // A final entry gets a Final Result heading line and a dashed
                            // separator after it, with real CR LF breaks inside that one list
                            // entry.
                            if(final)
                                _events.Add("Final Result:\r\n-" + timestamp + " -> " + msg + "\r\n" + "-------------");
                            else
                                _events.Add("-" + timestamp + " -> " + msg);
                        }

                    }
                    catch { }
                }
            }

            /// <summary>
            /// Shows msg at once; ok picks Normal or Critical severity. Shown in development builds,
            /// or in any build with forceShow.
            /// </summary>
            public static void ShowNow(string msg, bool ok = false, bool forceShow = false)
            {
                if (GlobalVar.bDevBuild || forceShow)
                {
                    try
                    {
                        lock(_lock)
                        {
                            // ok true maps to Normal, false maps to High.
                            ReportSeverity rs = ok ? ReportSeverity.Normal : ReportSeverity.High;

                            {
                                string messengerPath = Path.Combine(Directories.GetSuiteInstallFolder(), GlobalVar.MessengerName);
                                messengerPath = Path.Combine(messengerPath);

                                string args = string.Format("{0} {1}{2}{3} {4} {5}{6}{7} {8} {9} {10} {11}",
                                    SetupArgs.showMessageDialog,
                                    GlobalVar._slash,
                                    msg,
                                    GlobalVar._slash,
                                    SetupArgs.messageDialogSubTitle,
                                    GlobalVar._slash,
                                    "Pipe status:",
                                    GlobalVar._slash,
                                    SetupArgs.noSingleInstacneCheck,
                                    SetupArgs.noSlideAnimation,
                                    SetupArgs.ReportSeverity,
                                    rs
                                    );

                                int icres;

                                ProcessHelper.ExecuteAsLoggedUserEx(messengerPath, args, 0, out icres, true);
                            }
                        }

                    }
                    catch { }
                }
            }
            /// <summary>
            /// Shows every event recorded so far in one dialog under the subtitle Pipe status:,
            /// then writes the same text to the log as Trace when ok is true and as Error
            /// otherwise. Events are joined by the four literal characters backslash, r, backslash,
            /// n rather than by a line break.
            /// </summary>
            public static void ShowResults(bool ok)
            {
                if (GlobalVar.bDevBuild)
                {
                    try
                    {
                        lock (_lock)
                        {
                            // Join List into string
                            string res = string.Join("\\r\\n", _events);

                            ReportSeverity rs = ok ? ReportSeverity.Normal : ReportSeverity.High;

                            {
                                string messengerPath = Path.Combine(Directories.GetSuiteInstallFolder(), GlobalVar.MessengerName);
                                messengerPath = Path.Combine(messengerPath);

                                string args = string.Format("{0} {1}{2}{3} {4} {5}{6}{7} {8} {9} {10} {11}",
                                    SetupArgs.showMessageDialog,
                                    GlobalVar._slash,
                                    res,
                                    GlobalVar._slash,
                                    SetupArgs.messageDialogSubTitle,
                                    GlobalVar._slash,
                                    "Pipe status:",
                                    GlobalVar._slash,
                                    SetupArgs.noSingleInstacneCheck,
                                    SetupArgs.noSlideAnimation,
                                    SetupArgs.ReportSeverity,
                                    rs
                                    );

                                int icres;

                                ProcessHelper.ExecuteAsLoggedUserEx(messengerPath, args, 0, out icres, true);

                                // The log write comes after the launch, so if the launch throws,
                                // the catch skips the log entry too.
                                Jalvivik.Common.Logger.Instance.Write(
                                    (ok ? LogTag.Trace : LogTag.Error), res);
                            }
                        }

                    }
                    catch { }
                }
            }
        }
    
    }
}
