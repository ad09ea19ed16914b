/*
 * Lists the network adapters of one type that are up, by adapter id, and logs that list each time
 * network addresses change while a detector runs. Starting a detector puts a handler on
 * NetworkChange.NetworkAddressChanged inside a Watcher and pins the Watcher with a GCHandle, whose
 * pointer is the detector. Stopping turns the pointer back into the Watcher, removes the same
 * handler and frees the handle. A detector should be stopped once, with the exact value its start
 * returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Jalvivik.Common;

namespace Jalvivik.Features
{
    /// <summary>
    /// Watches the machine's Wi-Fi and LAN connections for the VPN feature. A detector is a
    /// handle to a network-change watcher; the handle is IntPtr.Zero when it cannot be started.
    /// Connections are identified by their network adapter id.
    /// </summary>
    public static class NetDetector
    {
        /// <summary>
        /// Holds the delegate so that _stop can remove the same instance _start added, because a
        /// newly built lambda would not match it.
        /// </summary>
        private class Watcher
        {
            public NetworkAddressChangedEventHandler Handler;
        }

        /// <summary>The ids of the Wi-Fi adapters that are up, as a json list.</summary>
        public static bool GetActiveWifiConnectionsEx(out string connections)
        {
            connections = string.Empty;
            try
            {
                // Any exception from listing adapters or serializing leaves connections empty and
                // makes the method return false.
                connections = NewtonsoftHelper.SerializesObject(_getActiveConnections(NetworkInterfaceType.Wireless80211));
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("NetDetector GetActiveWifiConnectionsEx Error - " + ex.Message);
            }

            return false;
        }

        /// <summary>Logs the Wi-Fi connections that are up, with the caller that asked.</summary>
        public static void SubmitActiveWifiConnectionsEx(string by)
        {
            string connections;
            if (GetActiveWifiConnectionsEx(out connections))
                Logger.Instance.Trace($"NetDetector {by} - Active Wi-Fi connections:{connections}");
        }

        public static IntPtr StartWifiDetector()
        {
            // Returns IntPtr.Zero if the watcher could not be registered.
            return _start(NetworkInterfaceType.Wireless80211);
        }

        public static bool StopWifiDetector(IntPtr detector)
        {
            return _stop(detector);
        }

        /// <summary>
        /// Works the same as StopWifiDetector, because the handle carries its own watcher and the
        /// adapter type is not needed to stop it.
        /// </summary>
        public static bool StopLanDetector(IntPtr detector)
        {
            return _stop(detector);
        }

        private static List<string> _getActiveConnections(NetworkInterfaceType type)
        {
            // Adapters that are down, dormant or testing are left out, so an empty list means that
            // no adapter of this type is up.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(x => x.NetworkInterfaceType == type && x.OperationalStatus == OperationalStatus.Up)
                .Select(x => x.Id)
                .ToList();
        }

        private static IntPtr _start(NetworkInterfaceType type)
        {
            try
            {
                Watcher watcher = new Watcher();
                // The handler captures type and reads the adapters again on every address change,
                // so each log line shows the whole current list rather than what changed.
                watcher.Handler = (sender, e) => Logger.Instance.Trace($"NetDetector - {type} connections changed:{NewtonsoftHelper.SerializesObject(_getActiveConnections(type))}");
                NetworkChange.NetworkAddressChanged += watcher.Handler;
                // The normal GCHandle keeps the Watcher, and through it the handler, alive until
                // _stop frees the handle; the returned pointer is the only way back to it.
                return GCHandle.ToIntPtr(GCHandle.Alloc(watcher));
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"NetDetector Start {type} Error - " + ex.Message);
            }

            return IntPtr.Zero;
        }

        private static bool _stop(IntPtr detector)
        {
            // IntPtr.Zero is what a failed start returns, so stopping it does nothing and reports
            // false.
            if (detector == IntPtr.Zero)
                return false;

            try
            {
                GCHandle handle = GCHandle.FromIntPtr(detector);
                Watcher watcher = (Watcher)handle.Target;
                NetworkChange.NetworkAddressChanged -= watcher.Handler;
                // The handle is freed only after the handler is removed, so the Watcher is
                // released with no event still bound to it.
                handle.Free();
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("NetDetector Stop Error - " + ex.Message);
            }

            return false;
        }
    }
}
