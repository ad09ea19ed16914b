using System;
using System.Collections.Generic;
using System.ServiceModel;
using Jalvivik.Common;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Net;

namespace Jalvivik.ManagementConsole.Net
{
    /// <summary>
    /// Implements IFeaturesService itself, so callers use the same contract whether they reach the
    /// service directly or through this forwarder. It has no instance fields, so each call builds
    /// and tears down its own pipe connection and instances hold no state. The only state shared
    /// between instances is the static Error event.
    /// </summary>
    public class FeaturesDataAccess : IFeaturesService, IBaseProduct
    {
        /// <summary>
        /// Static, so one handler list serves every instance. Handlers receive the raising instance
        /// as sender and null as the EventArgs, so a handler must not dereference its second
        /// argument.
        /// </summary>
        public static event EventHandler Error;

        /// <summary>
        /// Called from the catch blocks of most forwarding methods to report a lost service. With
        /// the default bCheckPing = true the event fires only when Ping fails. For example, if
        /// Ping(GetProductFeature()) returns true, nothing is raised; if it returns false, Error
        /// fires; with bCheckPing = false, Error fires without any ping. Ping never calls
        /// RaiseError, so this check cannot recurse.
        /// </summary>
        public void RaiseError(bool bCheckPing = true)
        {
            // The short-circuit || means the ping, which opens its own pipe connection, is skipped
            // entirely when bCheckPing is false.
            if (bCheckPing == false || Ping(ExManagementConsoleServices.GetProductFeature()) == false)
            {
                // With no subscribers the event is null, so this test keeps a failed call from
                // throwing a NullReferenceException inside a catch block.
                if (Error != null)
                    Error(this, null);
            }
        }

        #region IBaseProduct Members
        public bool OnEarlyResume()
        {
            throw new NotImplementedException();
        }

        public bool OnResume()
        {
            throw new NotImplementedException();
        }

        public bool OnStart(object privateData = null)
        {
            throw new NotImplementedException();
        }

        public bool OnStop(List<System.Threading.Thread> threads, List<System.Threading.Tasks.Task> tasks)
        {
            throw new NotImplementedException();
        }

        public bool OnSuspend()
        {
            throw new NotImplementedException();
        }

        public void OnSchedulerNotify(RunTaskArgs args)
        {
        }
        #endregion

        #region IFeaturesService Members

        /// <summary>
        /// Also serves as the liveness probe for RaiseError. It opens a fresh connection and
        /// returns the service's answer. Any exception, including one from remapping the feature,
        /// is logged and becomes false. It deliberately does not call RaiseError, so a failed probe
        /// never raises the Error event by itself.
        /// </summary>
        public bool Ping(FeatureType feature)
        {
            try
            {
                // Nicknames are not supported - correct value will be set for us
                feature = ExManagementConsoleServices.GetFeatureType(feature);

                // The string constructor loads the binding settings (timeouts, quotas, security)
                // from the application configuration entry with this name. An absent entry makes
                // the constructor throw, and the catch below absorbs that.
                var netPipeBindingControlCenter = new NetNamedPipeBinding("NetPipeBindingControlCenter");
                using (var featuresServiceControlCenter = new ChannelFactory<IFeaturesService>(netPipeBindingControlCenter,
                    "net.pipe://localhost/" + "Jalvivik.ControlCenter.Net" + "/" + "FeaturesService"))
                {
                    // The behavior has to be added before CreateChannel, because the factory opens
                    // on CreateChannel and applies endpoint behaviors only at that point.
                    featuresServiceControlCenter.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());

                    // The proxy lives only within the using scope. An unreachable pipe surfaces as
                    // an exception from the call on the next line rather than from CreateChannel.
                    var channel = featuresServiceControlCenter.CreateChannel();
                    return channel.Ping(feature);
                }
            }
            catch (Exception ex)
            {
                // Logs the full exception text, stack included, as one concatenated message
                // instead of passing the exception object as the other methods do.
                Logger.Instance.Error("Error - " + ex.ToString());
            }

            // Reached only after the catch, so false here means the call failed locally or in
            // transport, not that the service answered false.
            return false;
        }

        /// <summary>
        /// Distinguishes three outcomes in the log but only two in the result: a missing proxy and
        /// a service refusal both return false without raising Error. Only an exception both
        /// returns false and goes through RaiseError.
        /// </summary>
        public bool CancelScanNow(FeatureType feature, string channelid)
        {
            try
            {
                // This entry is logged before the feature is remapped, so the logged value is the
                // caller's original feature, not the one sent over the pipe.
                Logger.Instance.Warn($"FeaturesDataAccess CancelScanNow - feature:{feature}, channelid:{channelid}");
                // Nicknames are not supported - correct value will be set for us
                feature = ExManagementConsoleServices.GetFeatureType(feature);

                var netPipeBinding = new NetNamedPipeBinding("NetPipeBindingControlCenter");
                using (var featuresService = new ChannelFactory<IFeaturesService>(netPipeBinding,
                    "net.pipe://localhost/" + "Jalvivik.ControlCenter.Net" + "/" + "FeaturesService"))
                {
                    featuresService.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());
                    var channel = featuresService.CreateChannel();
                    // Guards the proxy before use. In that case the method logs and returns
                    // without contacting the service and without calling RaiseError.
                    if (channel == null)
                    {
                        Logger.Instance.Error("Failed creating CancelScanNow Features channel.");
                        return false;
                    }

                    // A false answer from the service is logged and passed back as false. It does
                    // not count as a connection failure, so Error is not raised.
                    if (!channel.CancelScanNow(feature, channelid))
                    {
                        Logger.Instance.Error("Failed invoke the 'CancelScanNow' command.");
                        return false;
                    }

                    return true;
                }
            }
            catch (Exception e)
            {
                // The exception is passed as a separate argument, so the logger receives the
                // object and not only its text.
                Logger.Instance.Error("FeaturesDataAccess.CancelScanNow - Exception- ", e);
                // Uses the default ping check, so Error fires only if the service also fails to
                // answer a Ping for the product feature.
                RaiseError();
            }
            return false;
        }

        /// <summary>
        /// Same as CancelScanNow except that the feature is not remapped by GetFeatureType, so the
        /// caller's value reaches the service unchanged. It calls the same remote CancelScanNow
        /// operation.
        /// </summary>
        public bool CancelScanNowForceFeatureType(FeatureType feature, string channelid)
        {
            try
            {
                Logger.Instance.Warn($"FeaturesDataAccess CancelScanNowForceFeatureType - feature:{feature}, channelid:{channelid}");
                // No GetFeatureType call comes before this line, which is the only difference from
                // the non-forced variant.
                var netPipeBinding = new NetNamedPipeBinding("NetPipeBindingControlCenter");
                using (var featuresService = new ChannelFactory<IFeaturesService>(netPipeBinding,
                    "net.pipe://localhost/" + "Jalvivik.ControlCenter.Net" + "/" + "FeaturesService"))
                {
                    featuresService.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());
                    var channel = featuresService.CreateChannel();
                    if (channel == null)
                    {
                        Logger.Instance.Error("Failed creating CancelScanNow Features channel.");
                        return false;
                    }

                    // The log messages match those of CancelScanNow, so the two paths can't be
                    // told apart in the log except by the Warn entry at the top.
                    if (!channel.CancelScanNow(feature, channelid))
                    {
                        Logger.Instance.Error("Failed invoke the 'CancelScanNow' command.");
                        return false;
                    }

                    return true;
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("FeaturesDataAccess.CancelScanNow - Exception- ", e);
                RaiseError();
            }

            return false;
        }

        public bool CancelUpdateNow(FeatureType feature, string channelid)
        {
            throw new NotImplementedException();
        }

        public bool Configure(FeatureType feature, string data)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Takes a ProductType rather than a FeatureType, so no feature remapping applies. The
        /// refresh and callerPID arguments are forwarded unchanged.
        /// </summary>
        public string GetProperties(ProductType product, bool refresh, int callerPID)
        {
            try
            {
                var netPipeBinding = new NetNamedPipeBinding("NetPipeBindingControlCenter");
                using (var featuresService = new ChannelFactory<IFeaturesService>(netPipeBinding,
                    "net.pipe://localhost/" + "Jalvivik.ControlCenter.Net" + "/" + "FeaturesService"))
                {
                    featuresService.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());
                    var channel = featuresService.CreateChannel();
                    // The service's string is returned as is. Null or empty from the service is
                    // passed through and is not treated as a failure here.
                    return channel.GetProperties(product, refresh, callerPID);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("FeaturesDataAccess.GetProperties - Exception- ", e);
                RaiseError();
                // Null is the failure value, so a caller can't tell a failed call from a service
                // that returned null.
                return null;
            }
        }

        /// <summary>
        /// Remaps the feature, then forwards it. Returns the service's string or null after any
        /// exception.
        /// </summary>
        public string GetDescription(FeatureType feature)
        {
            try
            {
                // Nicknames are not supported - correct value will be set for us
                feature = ExManagementConsoleServices.GetFeatureType(feature);

                var netPipeBinding = new NetNamedPipeBinding("NetPipeBindingControlCenter");
                using (var featuresService = new ChannelFactory<IFeaturesService>(netPipeBinding,
                    "net.pipe://localhost/" + "Jalvivik.ControlCenter.Net" + "/" + "FeaturesService"))
                {
                    featuresService.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());
                    var channel = featuresService.CreateChannel();
                    // No post-check on the result: null or empty text from the service reaches the
                    // caller unchanged.
                    return channel.GetDescription(feature);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("FeaturesDataAccess.GetDescription - Exception- ", e);
                RaiseError();
                return null;
            }
        }

        /// <summary>
        /// Forwards the remapped feature and the opaque data string. The returned list is whatever
        /// the service sends back, and null signals a caught exception.
        /// </summary>
        public List<string> GetFullReport(FeatureType feature, string data)
        {
            try
            {
                // Nicknames are not supported - correct value will be set for us
                feature = ExManagementConsoleServices.GetFeatureType(feature);

                var netPipeBinding = new NetNamedPipeBinding("NetPipeBindingControlCenter");
                using (var featuresService = new ChannelFactory<IFeaturesService>(netPipeBinding,
                    "net.pipe://localhost/" + "Jalvivik.ControlCenter.Net" + "/" + "FeaturesService"))
                {
                    featuresService.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());
                    var channel = featuresService.CreateChannel();
                    return channel.GetFullReport(feature, data);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("FeaturesDataAccess.GetFullReport - Exception- ", e);
                RaiseError();
                return null;
            }
        }

        /// <summary>
        /// Same pattern as GetFullReport. Any exception, including one while building the binding,
        /// gives null plus a RaiseError check.
        /// </summary>
        public List<string> GetHistoryRecords(FeatureType feature, string data)
        {
            try
            {
                // Nicknames are not supported - correct value will be set for us
                feature = ExManagementConsoleServices.GetFeatureType(feature);

                var netPipeBinding = new NetNamedPipeBinding("NetPipeBindingControlCenter");
                using (var featuresService = new ChannelFactory<IFeaturesService>(netPipeBinding,
                    "net.pipe://localhost/" + "Jalvivik.ControlCenter.Net" + "/" + "FeaturesService"))
                {
                    featuresService.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());
                    var channel = featuresService.CreateChannel();
                    return channel.GetHistoryRecords(feature, data);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("FeaturesDataAccess.GetHistoryRecords - Exception- ", e);
                RaiseError();
                return null;
            }
        }

        /// <summary>
        /// Remaps the feature and asks for the report of one scan channel.
        /// GetScanReportForceFeatureType is the variant without the remap.
        /// </summary>
        public List<string> GetScanReport(FeatureType feature, string channelid)
        {
            try
            {
                // Nicknames are not supported - correct value will be set for us
                feature = ExManagementConsoleServices.GetFeatureType(feature);

                var netPipeBinding = new NetNamedPipeBinding("NetPipeBindingControlCenter");
                using (var featuresService = new ChannelFactory<IFeaturesService>(netPipeBinding,
                    "net.pipe://localhost/" + "Jalvivik.ControlCenter.Net" + "/" + "FeaturesService"))
                {
                    featuresService.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());
                    var channel = featuresService.CreateChannel();
                    return channel.GetScanReport(feature, channelid);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("FeaturesDataAccess.GetScanReport - Exception- ", e);
                RaiseError();
                return null;
            }
        }

        /// <summary>
        /// Calls the same remote GetScanReport but sends the feature exactly as given. The log text
        /// in the catch is shared with GetScanReport.
        /// </summary>
        public List<string> GetScanReportForceFeatureType(FeatureType feature, string channelid)
        {
            try
            {
                var netPipeBinding = new NetNamedPipeBinding("NetPipeBindingControlCenter");
                using (var featuresService = new ChannelFactory<IFeaturesService>(netPipeBinding,
                    "net.pipe://localhost/" + "Jalvivik.ControlCenter.Net" + "/" + "FeaturesService"))
                {
                    featuresService.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());
                    var channel = featuresService.CreateChannel();
                    return channel.GetScanReport(feature, channelid);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("FeaturesDataAccess.GetScanReport - Exception- ", e);
                RaiseError();
                return null;
            }
        }

        /// <summary>
        /// The optional data defaults to null and is forwarded as null. This method does not
        /// substitute any default of its own.
        /// </summary>
        public List<string> GetInSecuredItems(FeatureType feature, string data = null)
        {
            try
            {
                // Nicknames are not supported - correct value will be set for us
                feature = ExManagementConsoleServices.GetFeatureType(feature);

                var netPipeBinding = new NetNamedPipeBinding("NetPipeBindingControlCenter");
                using (var featuresService = new ChannelFactory<IFeaturesService>(netPipeBinding,
                    "net.pipe://localhost/" + "Jalvivik.ControlCenter.Net" + "/" + "FeaturesService"))
                {
                    featuresService.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());
                    var channel = featuresService.CreateChannel();
                    return channel.GetInSecuredItems(feature, data);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("FeaturesDataAccess.GetInSecuredItems - Exception- ", e);
                RaiseError();
                return null;
            }
        }

        /// <summary>
        /// Answers locally with DateTime.MinValue for every feature, without opening a pipe.
        /// Callers must treat MinValue as "no time known", not as a real timestamp.
        /// </summary>
        public DateTime GetLastSecureTime(FeatureType feature)
        {
            return DateTime.MinValue;
        }

        /// <summary>
        /// Same local answer as GetLastSecureTime: DateTime.MinValue for every feature, with no
        /// service call.
        /// </summary>
        public DateTime GetLastUpdateTime(FeatureType feature)
        {
            return DateTime.MinValue;
        }

        /// <summary>
        /// The requestedPolicies list is forwarded as given. Null or empty lists are not checked
        /// here, so their meaning is decided by the service.
        /// </summary>
        public List<string> GetPolicies(FeatureType feature, List<string> requestedPolicies)
        {
            try
            {
                // Nicknames are not supported - correct value will be set for us
                feature = ExManagementConsoleServices.GetFeatureType(feature);

                // This trace is written after the feature is remapped and before the pipe is
                // opened, so a trace with no following error means the remote call went through.
                Logger.Instance.Trace("Trying to get policies");
                var netPipeBinding = new NetNamedPipeBinding("NetPipeBindingControlCenter");
                using (var featuresService = new ChannelFactory<IFeaturesService>(netPipeBinding,
                    "net.pipe://localhost/" + "Jalvivik.ControlCenter.Net" + "/" + "FeaturesService"))
                {
                    featuresService.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());
                    var channel = featuresService.CreateChannel();
                    return channel.GetPolicies(feature, requestedPolicies);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("FeaturesDataAccess.GetPolicies - Exception- ", e);
                RaiseError();
                return null;
            }
        }

        /// <summary>
        /// Unlike most getters it checks the service's answer. Null and the empty string are both
        /// logged and returned as null, so a caller only ever sees null or a non-empty status; for
        /// example, "" becomes null and "X" stays "X". The service returning empty does not raise
        /// Error.
        /// </summary>
        public string GetProtectionStatus(FeatureType feature)
        {
            try
            {
                // Nicknames are not supported - correct value will be set for us
                feature = ExManagementConsoleServices.GetFeatureType(feature);

                var netPipeBinding = new NetNamedPipeBinding("NetPipeBindingControlCenter");
                using (var featuresService = new ChannelFactory<IFeaturesService>(netPipeBinding,
                    "net.pipe://localhost/" + "Jalvivik.ControlCenter.Net" + "/" + "FeaturesService"))
                {
                    featuresService.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());

                    var channel = featuresService.CreateChannel();
                    if (channel == null)
                    {
                        Logger.Instance.Error("Failed creating GetProtectionStatus Features channel.");
                        return null;
                    }

                    var res = channel.GetProtectionStatus(feature);
                    // Empty and null are folded together here, so an empty status from the service
                    // is indistinguishable from a failure.
                    if (string.IsNullOrEmpty(res))
                    {
                        Logger.Instance.Error("Failed invoke the 'GetProtectionStatus' command. - returned null");
                        return null;
                    }

                    return res;
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("FeaturesDataAccess.Snooze - Exception- ", e);
                RaiseError();
                return null;
            }
        }

        public bool ExecuteRemediationCommand(FeatureType feature, string channelid, RemediationCommand command)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Forwards the remapped feature and data and returns the service's list. Any exception
        /// yields null after the RaiseError check.
        /// </summary>
        public List<string> GetQuickReport(FeatureType feature, string data)
        {
            try
            {
                // Nicknames are not supported - correct value will be set for us
                feature = ExManagementConsoleServices.GetFeatureType(feature);

                var netPipeBinding = new NetNamedPipeBinding("NetPipeBindingControlCenter");
                using (var featuresService = new ChannelFactory<IFeaturesService>(netPipeBinding,
                    "net.pipe://localhost/" + "Jalvivik.ControlCenter.Net" + "/" + "FeaturesService"))
                {
                    featuresService.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());
                    var channel = featuresService.CreateChannel();
                    return channel.GetQuickReport(feature, data);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("FeaturesDataAccess.GetQuickReport - Exception- ", e);
                RaiseError();
                return null;
            }
        }

        /// <summary>
        /// The type and data strings pass through untouched. The FeatureStatistics object comes
        /// straight from the service, and null means an exception was caught.
        /// </summary>
        public FeatureStatistics GetStatistics(FeatureType feature, string type, string data)
        {
            try
            {
                // Nicknames are not supported - correct value will be set for us
                feature = ExManagementConsoleServices.GetFeatureType(feature);

                var netPipeBinding = new NetNamedPipeBinding("NetPipeBindingControlCenter");
                using (var featuresService = new ChannelFactory<IFeaturesService>(netPipeBinding,
                    "net.pipe://localhost/" + "Jalvivik.ControlCenter.Net" + "/" + "FeaturesService"))
                {
                    featuresService.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());
                    var channel = featuresService.CreateChannel();
                    return channel.GetStatistics(feature, type, data);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("FeaturesDataAccess.GetStatistics - Exception- ", e);
                RaiseError();
                return null;
            }
        }

        /// <summary>
        /// Forwards an install request and copies the service's error text into the out parameter.
        /// On an exception the result is false and error stays "".
        /// </summary>
        public bool Install(FeatureType feature, string channelID, out string error)
        {
            // An out parameter must be assigned on every path. Setting it before the try covers
            // the catch path, which returns without any remote assignment.
            error = "";
            try
            {
                // Nicknames are not supported - correct value will be set for us
                feature = ExManagementConsoleServices.GetFeatureType(feature);

                var netPipeBinding = new NetNamedPipeBinding("NetPipeBindingControlCenter");
                using (var featuresService = new ChannelFactory<IFeaturesService>(netPipeBinding,
                    "net.pipe://localhost/" + "Jalvivik.ControlCenter.Net" + "/" + "FeaturesService"))
                {
                    featuresService.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());
                    var channel = featuresService.CreateChannel();
                    // The out argument is bound straight to the caller's error, so on success it
                    // holds exactly what the service returned.
                    return channel.Install(feature, channelID, out error);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("FeaturesDataAccess.Install - Exception- ", e);
                RaiseError();
                // Returns false after logging. Callers cannot rely on error to explain this case
                // because it remains the empty string set above.
                return false;
            }
        }

        /// <summary>
        /// Checks the entitlement of the remapped feature, with reason carrying the service's
        /// explanation back through the out parameter.
        /// </summary>
        public bool IsEntitled(FeatureType feature, string data, out string reason)
        {
            // Assigned up front so the exception path, which never reaches the remote call's out
            // assignment, still leaves reason defined as string.Empty.
            reason = string.Empty;
            try
            {
                // Nicknames are not supported - correct value will be set for us
                feature = ExManagementConsoleServices.GetFeatureType(feature);

                var netPipeBinding = new NetNamedPipeBinding("NetPipeBindingControlCenter");
                using (var featuresService = new ChannelFactory<IFeaturesService>(netPipeBinding,
                    "net.pipe://localhost/" + "Jalvivik.ControlCenter.Net" + "/" + "FeaturesService"))
                {
                    featuresService.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());
                    var channel = featuresService.CreateChannel();
                    // A false result with a non-empty reason comes from the service. A false
                    // result with an empty reason may also mean the call failed.
                    return channel.IsEntitled(feature, data, out reason);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("FeaturesDataAccess.IsEntitled - Exception- ", e);
                RaiseError();
                return false;
            }
        }

        public bool OnEntitlementStatusChange(FeatureType feature)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns the service's answer for the remapped feature, or false after any exception.
        /// That false is the same value as "not installed", so callers cannot tell the two apart.
        /// </summary>
        public bool IsInstalled(FeatureType feature)
        {
            try
            {
                // Nicknames are not supported - correct value will be set for us
                feature = ExManagementConsoleServices.GetFeatureType(feature);

                var netPipeBinding = new NetNamedPipeBinding("NetPipeBindingControlCenter");
                using (var featuresService = new ChannelFactory<IFeaturesService>(netPipeBinding,
                    "net.pipe://localhost/" + "Jalvivik.ControlCenter.Net" + "/" + "FeaturesService"))
                {
                    featuresService.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());
                    var chaneel = featuresService.CreateChannel();
                    return chaneel.IsInstalled(feature);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("FeaturesDataAccess.IsInstalled - Exception- ", e);
                RaiseError();
                return false;
            }
        }

        /// <summary>
        /// Returns the service's FeatureStatus object for the remapped feature. FeatureStatus must
        /// be a reference type for the null failure value to compile.
        /// </summary>
        public FeatureStatus IsSecured(FeatureType feature)
        {
            try
            {
                // Nicknames are not supported - correct value will be set for us
                feature = ExManagementConsoleServices.GetFeatureType(feature);

                var netPipeBinding = new NetNamedPipeBinding("NetPipeBindingControlCenter");
                using (var featuresService = new ChannelFactory<IFeaturesService>(netPipeBinding,
                    "net.pipe://localhost/" + "Jalvivik.ControlCenter.Net" + "/" + "FeaturesService"))
                {
                    featuresService.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());
                    var channel = featuresService.CreateChannel();
                    return channel.IsSecured(feature);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("FeaturesDataAccess.IsSecured - Exception- ", e);
                RaiseError();
                // Callers need to handle null here separately from any status the service itself
                // might report.
                return null;
            }
        }

        public bool IsUpToDate(FeatureType feature)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Removes the listed items for the remapped feature. The ids list and data are forwarded
        /// as given, with no local check for null or empty lists. DeleteScanReport reuses this
        /// method with data set to "ScanReport".
        /// </summary>
        public bool DeleteInSecuredItems(FeatureType feature, List<string> ids, string data = null)
        {
            try
            {
                // Nicknames are not supported - correct value will be set for us
                feature = ExManagementConsoleServices.GetFeatureType(feature);

                var netPipeBinding = new NetNamedPipeBinding("NetPipeBindingControlCenter");
                using (var featuresService = new ChannelFactory<IFeaturesService>(netPipeBinding,
                    "net.pipe://localhost/" + "Jalvivik.ControlCenter.Net" + "/" + "FeaturesService"))
                {
                    featuresService.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());
                    var channel = featuresService.CreateChannel();
                    if (channel == null)
                    {
                        Logger.Instance.Error("Failed creating DeleteInSecuredItems Features channel.");
                        return false;
                    }

                    // A refusal from the service is logged and mapped to false without raising
                    // Error. Only exceptions trigger the RaiseError check.
                    if (!channel.DeleteInSecuredItems(feature, ids, data))
                    {
                        Logger.Instance.Error("Failed invoke the 'DeleteInSecuredItems' command.");
                        return false;
                    }

                    return true;
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("FeaturesDataAccess.DeleteInSecuredItems - Exception- ", e);
                RaiseError();
                return false;
            }
        }

        /// <summary>
        /// Deletes one stored scan report of the feature. The service has no call of its own for
        /// it, so the report ID goes through DeleteInSecuredItems with the "ScanReport" data tag.
        /// </summary>
        public bool DeleteScanReport(FeatureType feature, string reportId)
        {
            // Wraps the single id in a one-element list; for example, "r1" becomes ids ["r1"] with
            // data "ScanReport". Remapping, logging and the result semantics all come from
            // DeleteInSecuredItems, including its RaiseError call on exceptions.
            return DeleteInSecuredItems(feature, new List<string>() { reportId }, "ScanReport");
        }

        /// <summary>
        /// Mirror of DeleteInSecuredItems for restoring items: same remap, same null-proxy guard,
        /// and false for both a refusal and a failure.
        /// </summary>
        public bool RestoreInSecuredItems(FeatureType feature, List<string> ids, string data = null)
        {
            try
            {
                // Nicknames are not supported - correct value will be set for us
                feature = ExManagementConsoleServices.GetFeatureType(feature);

                var netPipeBinding = new NetNamedPipeBinding("NetPipeBindingControlCenter");
                using (var featuresService = new ChannelFactory<IFeaturesService>(netPipeBinding,
                    "net.pipe://localhost/" + "Jalvivik.ControlCenter.Net" + "/" + "FeaturesService"))
                {
                    featuresService.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());

                    var channel = featuresService.CreateChannel();
                    if (channel == null)
                    {
                        Logger.Instance.Error("Failed creating RestoreInSecuredItems Features channel.");
                        return false;
                    }

                    if (!channel.RestoreInSecuredItems(feature, ids, data))
                    {
                        Logger.Instance.Error("Failed invoke the 'RestoreInSecuredItems' command.");
                        return false;
                    }

                    return true;
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("FeaturesDataAccess.RestoreInSecuredItems - Exception- ", e);
                RaiseError();
                return false;
            }
        }

        /// <summary>
        /// Resumes the scan on the given channel for the remapped feature. A refusal from the
        /// service is logged and returned as false without raising Error.
        /// </summary>
        public bool ResumeScanNow(FeatureType feature, string channelid)
        {
            try
            {
                // Nicknames are not supported - correct value will be set for us
                feature = ExManagementConsoleServices.GetFeatureType(feature);

                var netPipeBinding = new NetNamedPipeBinding("NetPipeBindingControlCenter");
                using (var featuresService = new ChannelFactory<IFeaturesService>(netPipeBinding,
                    "net.pipe://localhost/" + "Jalvivik.ControlCenter.Net" + "/" + "FeaturesService"))
                {
                    featuresService.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());

                    var channel = featuresService.CreateChannel();
                    if (channel == null)
                    {
                        Logger.Instance.Error("Failed creating ResumeScanNow Features channel.");
                        return false;
                    }

                    if (!channel.ResumeScanNow(feature, channelid))
                    {
                        Logger.Instance.Error("Failed invoke the 'ResumeScanNow' command.");
                        return false;
                    }

                    return true;
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("FeaturesDataAccess.ResumeScanNow - Exception- ", e);
                RaiseError();
                return false;
            }
        }

        /// <summary>
        /// Same remote ResumeScanNow call, but the feature skips GetFeatureType and is sent as
        /// given. It shares log texts with ResumeScanNow.
        /// </summary>
        public bool ResumeScanNowForceFeatureType(FeatureType feature, string channelid)
        {
            try
            {
                var netPipeBinding = new NetNamedPipeBinding("NetPipeBindingControlCenter");
                using (var featuresService = new ChannelFactory<IFeaturesService>(netPipeBinding,
                    "net.pipe://localhost/" + "Jalvivik.ControlCenter.Net" + "/" + "FeaturesService"))
                {
                    featuresService.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());

                    var channel = featuresService.CreateChannel();
                    if (channel == null)
                    {
                        Logger.Instance.Error("Failed creating ResumeScanNow Features channel.");
                        return false;
                    }

                    if (!channel.ResumeScanNow(feature, channelid))
                    {
                        Logger.Instance.Error("Failed invoke the 'ResumeScanNow' command.");
                        return false;
                    }

                    return true;
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("FeaturesDataAccess.ResumeScanNow - Exception- ", e);
                RaiseError();
                return false;
            }
        }

        /// <summary>
        /// Starts a scan without remapping the feature. The data argument is required: null or ""
        /// returns false before the service is called, though only after a proxy has been made.
        /// Unlike most methods here, its catch does not call RaiseError, so a failed scan request
        /// never fires the Error event.
        /// </summary>
        public bool ScanNow(FeatureType feature, string channelid, string data)
        {
            try
            {
                var netPipeBinding = new NetNamedPipeBinding("NetPipeBindingControlCenter");
                using (var featuresService = new ChannelFactory<IFeaturesService>(netPipeBinding,
                    "net.pipe://localhost/" + "Jalvivik.ControlCenter.Net" + "/" + "FeaturesService"))
                {
                    featuresService.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());
                    IFeaturesService channel = featuresService.CreateChannel();
                    if (channel == null)
                    {
                        Logger.Instance.Error("Failed creating Features channel.");
                        return false;
                    }

                    // This check comes after proxy creation, so an empty request still costs a
                    // factory open and close but never reaches the service.
                    if (string.IsNullOrEmpty(data))
                    {
                        Logger.Instance.Error("Request Data is null");
                        return false;
                    }
                    Logger.Instance.Trace("Calling 'ScanNow' to start the scan");
                    // A false answer is treated as a failed invocation and logged as such. The
                    // caller only sees false.
                    if (!channel.ScanNow(feature, channelid, data))
                    {
                        Logger.Instance.Error("Failed to invoke the 'ScanNow' command.");
                        return false;
                    }

                    // Logs the full request data on success. Whatever data contains is written to
                    // the trace log verbatim.
                    Logger.Instance.Trace($"Requested '{feature}' ScanNow with channel: {channelid} , data = {data}");
                    return true;
                }
            }
            catch (Exception e)
            {
                // Logs the feature, channel and data together with the exception, and deliberately
                // returns false without RaiseError.
                Logger.Instance.Error($"Exception: ScanFeatureType:{feature}, ScanChannelId:{channelid}, requestData:{data}", e);
                return false;
            }
        }

        /// <summary>
        /// Sends scan actions for the remapped feature and channel. The data string is forwarded
        /// without any local check, unlike ScanNow's empty-data guard.
        /// </summary>
        public bool SetScanActions(FeatureType feature, string channelid, string data)
        {
            try
            {
                // Nicknames are not supported - correct value will be set for us
                feature = ExManagementConsoleServices.GetFeatureType(feature);

                var netPipeBinding = new NetNamedPipeBinding("NetPipeBindingControlCenter");
                using (var featuresService = new ChannelFactory<IFeaturesService>(netPipeBinding,
                    "net.pipe://localhost/" + "Jalvivik.ControlCenter.Net" + "/" + "FeaturesService"))
                {
                    featuresService.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());

                    var channel = featuresService.CreateChannel();
                    if (channel == null)
                    {
                        Logger.Instance.Error("Failed creating SetScanActions Features channel.");
                        return false;
                    }

                    if (!channel.SetScanActions(feature, channelid, data))
                    {
                        Logger.Instance.Error("Failed invoke the 'SetScanActions' command.");
                        return false;
                    }

                    return true;
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("FeaturesDataAccess.SetScanActions - Exception- ", e);
                RaiseError();
                return false;
            }
        }

        /// <summary>
        /// Same remote SetScanActions call without the GetFeatureType remap. Log texts are shared
        /// with SetScanActions.
        /// </summary>
        public bool SetScanActionsForceFeatureType(FeatureType feature, string channelid, string data)
        {
            try
            {
                var netPipeBinding = new NetNamedPipeBinding("NetPipeBindingControlCenter");
                using (var featuresService = new ChannelFactory<IFeaturesService>(netPipeBinding,
                    "net.pipe://localhost/" + "Jalvivik.ControlCenter.Net" + "/" + "FeaturesService"))
                {
                    featuresService.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());

                    var channel = featuresService.CreateChannel();
                    if (channel == null)
                    {
                        Logger.Instance.Error("Failed creating SetScanActions Features channel.");
                        return false;
                    }

                    if (!channel.SetScanActions(feature, channelid, data))
                    {
                        Logger.Instance.Error("Failed invoke the 'SetScanActions' command.");
                        return false;
                    }

                    return true;
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("FeaturesDataAccess.SetScanActions - Exception- ", e);
                RaiseError();
                return false;
            }
        }

        public bool SecureNow(FeatureType feature, string channelID)
        {
            throw new NotImplementedException();
        }

        public bool SecureProductNow(ProductType feature, string channelID)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Forwards the policies list as given for the remapped feature. The service's boolean is
        /// returned directly, with no extra logging for a false answer.
        /// </summary>
        public bool SetPolicies(FeatureType feature, List<string> policies)
        {
            try
            {
                // Nicknames are not supported - correct value will be set for us
                feature = ExManagementConsoleServices.GetFeatureType(feature);

                var netPipeBinding = new NetNamedPipeBinding("NetPipeBindingControlCenter");
                using (var featuresService = new ChannelFactory<IFeaturesService>(netPipeBinding,
                    "net.pipe://localhost/" + "Jalvivik.ControlCenter.Net" + "/" + "FeaturesService"))
                {
                    featuresService.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());
                    var channel = featuresService.CreateChannel();
                    return channel.SetPolicies(feature, policies);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("FeaturesDataAccess.SetPolicies - Exception- ", e);
                RaiseError();
                return false;
            }
        }

        /// <summary>
        /// The status string goes to the service unchanged. Neither null nor empty is rejected
        /// locally, and false means either a refusal or a caught exception.
        /// </summary>
        public bool SetProtectionStatus(FeatureType feature, string status)
        {
            try
            {
                // Nicknames are not supported - correct value will be set for us
                feature = ExManagementConsoleServices.GetFeatureType(feature);

                var netPipeBinding = new NetNamedPipeBinding("NetPipeBindingControlCenter");
                using (var featuresService = new ChannelFactory<IFeaturesService>(netPipeBinding,
                    "net.pipe://localhost/" + "Jalvivik.ControlCenter.Net" + "/" + "FeaturesService"))
                {
                    featuresService.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());
                    var channel = featuresService.CreateChannel();
                    return channel.SetProtectionStatus(feature, status);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("FeaturesDataAccess.SetProtectionStatus - Exception- ", e);
                RaiseError();
                return false;
            }
        }

        /// <summary>
        /// Forwards the timeout in milliseconds with no local range check, so 0 or a negative value
        /// reaches the service exactly as passed.
        /// </summary>
        public bool Snooze(FeatureType feature, int millsecondsTimeout)
        {
            try
            {
                // Nicknames are not supported - correct value will be set for us
                feature = ExManagementConsoleServices.GetFeatureType(feature);

                var netPipeBinding = new NetNamedPipeBinding("NetPipeBindingControlCenter");
                using (var featuresService = new ChannelFactory<IFeaturesService>(netPipeBinding,
                    "net.pipe://localhost/" + "Jalvivik.ControlCenter.Net" + "/" + "FeaturesService"))
                {
                    featuresService.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());

                    var channel = featuresService.CreateChannel();
                    if (channel == null)
                    {
                        Logger.Instance.Error("Failed creating Snooze Features channel.");
                        return false;
                    }

                    // A false answer from the service is logged as a failed invocation and
                    // returned as false without the Error check.
                    if (!channel.Snooze(feature, millsecondsTimeout))
                    {
                        Logger.Instance.Error("Failed invoke the 'Snooze' command.");
                        return false;
                    }

                    return true;
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("FeaturesDataAccess.Snooze - Exception- ", e);
                RaiseError();
                return false;
            }
        }

        /// <summary>
        /// Suspends the scan on the channel for the remapped feature. Its result semantics match
        /// ResumeScanNow: false for a missing proxy, a refusal or an exception.
        /// </summary>
        public bool SuspendScanNow(FeatureType feature, string channelid)
        {
            try
            {
                // Nicknames are not supported - correct value will be set for us
                feature = ExManagementConsoleServices.GetFeatureType(feature);

                var netPipeBinding = new NetNamedPipeBinding("NetPipeBindingControlCenter");
                using (var featuresService = new ChannelFactory<IFeaturesService>(netPipeBinding,
                    "net.pipe://localhost/" + "Jalvivik.ControlCenter.Net" + "/" + "FeaturesService"))
                {
                    featuresService.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());

                    var channel = featuresService.CreateChannel();
                    if (channel == null)
                    {
                        Logger.Instance.Error("Failed creating SuspendScanNow Features channel.");
                        return false;
                    }

                    if (!channel.SuspendScanNow(feature, channelid))
                    {
                        Logger.Instance.Error("Failed invoke the 'SuspendScanNow' command.");
                        return false;
                    }

                    return true;
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("FeaturesDataAccess.SuspendScanNow - Exception- ", e);
                RaiseError();
                return false;
            }
        }

        /// <summary>
        /// Calls the same remote SuspendScanNow without the GetFeatureType remap, so the caller
        /// controls exactly which feature value is sent.
        /// </summary>
        public bool SuspendScanNowForceFeatureType(FeatureType feature, string channelid)
        {
            try
            {
                var netPipeBinding = new NetNamedPipeBinding("NetPipeBindingControlCenter");
                using (var featuresService = new ChannelFactory<IFeaturesService>(netPipeBinding,
                    "net.pipe://localhost/" + "Jalvivik.ControlCenter.Net" + "/" + "FeaturesService"))
                {
                    featuresService.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());

                    var channel = featuresService.CreateChannel();
                    if (channel == null)
                    {
                        Logger.Instance.Error("Failed creating SuspendScanNow Features channel.");
                        return false;
                    }

                    if (!channel.SuspendScanNow(feature, channelid))
                    {
                        Logger.Instance.Error("Failed invoke the 'SuspendScanNow' command.");
                        return false;
                    }

                    return true;
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("FeaturesDataAccess.SuspendScanNow - Exception- ", e);
                RaiseError();
                return false;
            }
        }

        public bool UnInstall(FeatureType feature)
        {
            throw new NotImplementedException();
        }

        public bool UpdateNow(FeatureType feature, string channelid, bool manualUpdate)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns the service's SecureNowProperties for the remapped feature. Null comes back both
        /// from the missing-proxy guard and from the exception path.
        /// </summary>
        public SecureNowProperties GetSecureNowProperties(FeatureType feature)
        {
            try
            {
                // Nicknames are not supported - correct value will be set for us
                feature = ExManagementConsoleServices.GetFeatureType(feature);

                var netPipeBinding = new NetNamedPipeBinding("NetPipeBindingControlCenter");
                using (var featuresService = new ChannelFactory<IFeaturesService>(netPipeBinding,
                    "net.pipe://localhost/" + "Jalvivik.ControlCenter.Net" + "/" + "FeaturesService"))
                {
                    featuresService.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());

                    var channel = featuresService.CreateChannel();
                    // Only this guard and the catch produce a local null. A null from the service
                    // itself is passed through unchanged on the next line.
                    if (channel == null)
                    {
                        Logger.Instance.Error("Failed creating GetSecureNowProperties Features channel.");
                        return null;
                    }

                    return channel.GetSecureNowProperties(feature);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("FeaturesDataAccess.GetSecureNowProperties - Exception- ", e);
                RaiseError();
                return null;
            }
        }

        /// <summary>
        /// The feature is sent as given, without GetFeatureType. Otherwise it is identical to
        /// GetSecureNowProperties, including the shared log text.
        /// </summary>
        public SecureNowProperties GetSecureNowPropertiesForceFeatureType(FeatureType feature)
        {
            try
            {
                var netPipeBinding = new NetNamedPipeBinding("NetPipeBindingControlCenter");
                using (var featuresService = new ChannelFactory<IFeaturesService>(netPipeBinding,
                    "net.pipe://localhost/" + "Jalvivik.ControlCenter.Net" + "/" + "FeaturesService"))
                {
                    featuresService.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());

                    var channel = featuresService.CreateChannel();
                    if (channel == null)
                    {
                        Logger.Instance.Error("Failed creating GetSecureNowProperties Features channel.");
                        return null;
                    }

                    return channel.GetSecureNowProperties(feature);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("FeaturesDataAccess.GetSecureNowProperties - Exception- ", e);
                RaiseError();
                return null;
            }
        }

        /// <summary>
        /// Sends the list of action requests without remapping the feature and returns the
        /// service's list of responses. Null means either a missing proxy or a caught exception,
        /// and the latter also goes through RaiseError.
        /// </summary>
        public List<ResponseActionItem> ExecuteActions(FeatureType feature, List<RequestActionItem> actions)
        {
            try
            {
                var netPipeBinding = new NetNamedPipeBinding("NetPipeBindingControlCenter");
                using (var featuresService = new ChannelFactory<IFeaturesService>(netPipeBinding,
                    "net.pipe://localhost/" + "Jalvivik.ControlCenter.Net" + "/" + "FeaturesService"))
                {
                    featuresService.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());

                    var channel = featuresService.CreateChannel();
                    if (channel == null)
                    {
                        Logger.Instance.Error("Failed creating ExecuteActions Features channel.");
                        return null;
                    }
                    return channel.ExecuteActions(feature, actions);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("FeaturesDataAccess.GetSecureNowProperties - Exception- ", e);
                RaiseError();
                return null;

            }
        }

        /// <summary>
        /// Forwards the remapped feature together with the detection ID and caller strings
        /// unchanged. Returns the service's list, or null after a caught exception.
        /// </summary>
        public List<string> GetScanDetectionReport(FeatureType feature, string detectionID, string caller)
        {
            try
            {
                // Nicknames are not supported - correct value will be set for us
                feature = ExManagementConsoleServices.GetFeatureType(feature);

                var netPipeBinding = new NetNamedPipeBinding("NetPipeBindingControlCenter");
                using (var featuresService = new ChannelFactory<IFeaturesService>(netPipeBinding,
                    "net.pipe://localhost/" + "Jalvivik.ControlCenter.Net" + "/" + "FeaturesService"))
                {
                    featuresService.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());
                    var channel = featuresService.CreateChannel();
                    return channel.GetScanDetectionReport(feature, detectionID, caller);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("FeaturesDataAccess.GetScanDetectionReport - Exception- ", e);
                RaiseError();
                return null;
            }
        }

        public bool DatabaseStore(FeatureType feature, string sender, string packet, int timeoutMillSeconds)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Remaps the feature and forwards the data string. Like ScanNow, its catch logs and
        /// returns null without calling RaiseError, so failures here never fire Error.
        /// </summary>
        public List<string> ExecuteOperation(FeatureType feature, string data)
        {
            try
            {
                // Nicknames are not supported - correct value will be set for us
                feature = ExManagementConsoleServices.GetFeatureType(feature);

                var netPipeBinding = new NetNamedPipeBinding("NetPipeBindingControlCenter");
                using (var featuresService = new ChannelFactory<IFeaturesService>(netPipeBinding,
                    "net.pipe://localhost/" + "Jalvivik.ControlCenter.Net" + "/" + "FeaturesService"))
                {
                    featuresService.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());
                    var channel = featuresService.CreateChannel();
                    return channel.ExecuteOperation(feature, data);
                }
            }
            catch (Exception e)
            {
                // Null is the only failure signal. No ping check follows, unlike the other report
                // getters.
                Logger.Instance.Error("FeaturesDataAccess.ExecuteOperation - Exception- ", e);
                return null;
            }
        }

        /// <summary>
        /// Runs a scan synchronously without remapping the feature. Every local failure returns a
        /// fresh ReportLineEx with High severity and the text "Internal Error" instead of null, so
        /// callers can always read Severity and Text. Its catch does not call RaiseError.
        /// </summary>
        public ReportLineEx ScanNowSync(FeatureType feature, string channelid, string data)
        {
            try
            {
                var netPipeBinding = new NetNamedPipeBinding("NetPipeBindingControlCenter");
                using (var featuresService = new ChannelFactory<IFeaturesService>(netPipeBinding,
                    "net.pipe://localhost/" + "Jalvivik.ControlCenter.Net" + "/" + "FeaturesService"))
                {
                    featuresService.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());
                    IFeaturesService channel = featuresService.CreateChannel();
                    if (channel == null)
                    {
                        Logger.Instance.Error("Failed creating Features channel.");
                        // Builds a new error object on each return, so callers can modify the
                        // result without affecting later calls.
                        return new ReportLineEx { Severity = ReportSeverity.High, Text = "Internal Error" };
                    }

                    // Same rule as ScanNow: null or empty data is rejected locally and gets the
                    // same High/"Internal Error" line as a missing proxy.
                    if (string.IsNullOrEmpty(data))
                    {
                        Logger.Instance.Error("Request Data is null");
                        return new ReportLineEx { Severity = ReportSeverity.High, Text = "Internal Error" }; 
                    }
                    Logger.Instance.Trace("Calling 'ScanNowSync' to start the scan");
                    // The service's ReportLineEx is returned as is. Only the local paths above and
                    // the catch produce the "Internal Error" object.
                    return channel.ScanNowSync(feature, channelid, data);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error($"Exception: ScanFeatureType:{feature}, ScanChannelId:{channelid}, requestData:{data}", e);
                // An exception, including one raised while disposing the factory after a
                // successful call, replaces any result with this error line.
                return new ReportLineEx { Severity = ReportSeverity.High, Text = "Internal Error" };
            }
        }

        /// <summary>
        /// Returns the service's key/value overview for the remapped feature. Null means an
        /// exception was caught and RaiseError has already run its ping check.
        /// </summary>
        public Dictionary<string, string> GetOverviewData(FeatureType feature)
        {
            try
            {
                // Nicknames are not supported - correct value will be set for us
                feature = ExManagementConsoleServices.GetFeatureType(feature);

                var netPipeBinding = new NetNamedPipeBinding("NetPipeBindingControlCenter");
                using (var featuresService = new ChannelFactory<IFeaturesService>(netPipeBinding,
                    "net.pipe://localhost/" + "Jalvivik.ControlCenter.Net" + "/" + "FeaturesService"))
                {
                    featuresService.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());
                    var channel = featuresService.CreateChannel();
                    return channel.GetOverviewData(feature);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("FeaturesDataAccess.GetOverviewData - Exception- ", e);
                RaiseError();
                return null;
            }
        }

        public void OnSessionChange(System.ServiceProcess.SessionChangeDescription changeDescription)
        {
            throw new NotImplementedException();
        }

        public void OnControllerReady()
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
