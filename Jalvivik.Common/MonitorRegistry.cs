/*
 * Watches one registry value through WMI and tells subscribers when it changes. Start records the
 * hive, key and value name, then Hook starts a background task that checks the key exists, builds
 * a RegistryValueChangeEvent WQL query and waits while the ManagementEventWatcher runs. Each
 * change event starts its own task to raise _onRegKeyHasChanged. Stop stops the watcher, signals
 * the wait event to release the background task, then closes the event and returns the task so
 * callers can await its end.
 */
using Microsoft.Win32;
using System;
using System.Management;
using System.Threading;
using System.Threading.Tasks;

namespace Jalvivik.Common {
    public class MonitorRegistry {
        private string _regKey = "";
        private string _regValue = "";
        private static RegistryHive _registryHive = RegistryHive.LocalMachine;
        public delegate void regKeyHasChanged(string regKey, string regValue);
        public event regKeyHasChanged _onRegKeyHasChanged;
        Task _task;
        AutoResetEvent _waitEvent;
        ManagementEventWatcher _watcher;

        public void Start(RegistryHive registryHive, string regKey, string regValue) {
            try {
                _registryHive = registryHive;
                _regKey = regKey;
                _regValue = regValue;

                // Empty strings still pass this test. Only a null key or value name skips
                // monitoring, which leaves _task null.
                if ((_regKey != null) && (_regValue != null)) {
                    Hook();
                }
            }
            catch (Exception ex) {
                Logger.Instance.Error("MonitorRegistry Start Error:" + ex.Message, false);
            }
        }

        /// <summary>
        /// Returns the monitoring task so a caller can wait for it to log completion and leave its
        /// using blocks. It returns null if Start never reached Hook.
        /// </summary>
        public Task Stop() {
            try {
                if (_watcher != null) {
                    try {
                        _watcher.Stop();
                    }
                    catch {
                    }
                }

                if (_waitEvent != null) {
                    _waitEvent.Set();
                    // Gives the worker a moment to return from WaitOne before the handle is
                    // closed. If it reaches WaitOne after Close, the ObjectDisposedException catch
                    // in Hook still lets it finish.
                    Thread.Sleep(25);

                    try {
                        _waitEvent.Close();
                    }
                    catch {
                    }

                    try {
                        _waitEvent.Dispose();
                    }
                    catch {
                    }
                }
            }
            catch (Exception ex) {
                Logger.Instance.Error("MonitorRegistry Stop Error:" + ex.Message, false);
            }

            return _task;
        }

        /// <summary>
        /// Escapes backslashes first, then single quotes, so a value can sit inside the quoted WQL
        /// literals. For example, a\b'c becomes a\\b\'c. Null passes through unchanged.
        /// </summary>
        private static string EscapeWql(string value) {
            if (value == null) {
                return value;
            }

            return value.Replace(@"\", @"\\").Replace("'", @"\'");
        }

        private void Hook() {
            _waitEvent = new AutoResetEvent(false);
            _task = new Task(() => {
                try {
                    using (RegistryKey hklm = RegistryKey.OpenBaseKey(_registryHive, RegistryView.Default)) {
                        using (RegistryKey key = hklm.OpenSubKey(_regKey, false)) {
                            // A missing key throws here, before any watcher is created. The outer
                            // catch logs it and the task ends without ever waiting.
                            if (key == null) {
                                throw new Exception("Could not open registry key:" + _regKey);
                            }

                            string strQuery = "SELECT * FROM RegistryValueChangeEvent WHERE Hive='" +
                                               EscapeWql(RegHelper.ToFullHiveName(_registryHive)) +
                                               "' AND KeyPath='" + EscapeWql(_regKey) + @"' AND ValueName='" + EscapeWql(_regValue) + @"'";

                            _watcher = new ManagementEventWatcher(new WqlEventQuery(strQuery));

                            _watcher.EventArrived += new EventArrivedEventHandler((sender, e) => {
                                if (_onRegKeyHasChanged != null) {
                                    Logger.Instance.Trace("MonitorRegistry Hook - '" + _regKey + "' - '" + _regValue + "' hs changed.");

                                    // Each event gets its own task, so a slow handler does not
                                    // hold up WMI delivery. Handlers for quick successive changes
                                    // can therefore run concurrently and in any order.
                                    new Task(() => {
                                        try {
                                            _onRegKeyHasChanged(_regKey, _regValue);
                                        }
                                        catch (Exception ex) {
                                            Logger.Instance.Error("MonitorRegistry Hook callback Error:" + ex.Message, true);
                                        }
                                    }).Start();
                                }
                            });

                            _watcher.Start();
                            Logger.Instance.Trace("MonitorRegistry Hook - Started monitoring '" + _regKey + "' - '" + _regValue + "'...");
                            try {
                                // Holds the task, and the open key, until Stop signals the event.
                                _waitEvent.WaitOne();
                            }
                            catch (ObjectDisposedException) {
                            }
                            _watcher.Stop();
                            Logger.Instance.Trace("MonitorRegistry Hook - Monitoring '" + _regKey + "' - '" + _regValue + "' ended.");
                        }
                    }
                }
                catch (Exception ex) {
                    Logger.Instance.Error("MonitorRegistry Hook Error:" + ex.Message, false);
                }
            });

            _task.Start();
        }
    }
}
