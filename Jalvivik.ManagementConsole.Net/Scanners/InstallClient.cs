/*
 * Runs one feature install through the control center over named pipes and relays the service's
 * progress text to a caller-supplied callback as InstallEvent values. Install is the entry point.
 * Prepare starts the queue and subscribes a duplex callback channel, WaitToFinish races the
 * blocking install call against a stop signal, and Cleanup stops the queue, waits for its threads
 * and unsubscribes. Callbacks land in OnNewData, are queued by the QueueBase base class and reach
 * onNewQueueObject as message events. Success or failure comes only from the install call's return
 * value.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using Jalvivik.Common;
using Jalvivik.ManagementConsole.Net.Common;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Net;
using static Jalvivik.ObjectModule.Protocol;

namespace Jalvivik.ManagementConsole.Net.Scanners
{
    /// <summary>
    /// One install update: a message event has IsCompleted false and DisplayMessage set; Succeeded
    /// and Failed both set IsCompleted, and only Failed carries ErrorMessage.
    /// </summary>
    public class InstallEvent
    {
        public bool IsCompleted = false;

        public bool IsCompletedSuccessfully = false;

        public string DisplayMessage = null;

        public String ErrorMessage = null;

        public static InstallEvent Failed(string errorMessage)
        {
            return new InstallEvent()
            {
                IsCompleted = true,
                IsCompletedSuccessfully = false,
                ErrorMessage = errorMessage
            };
        }

        public static InstallEvent Succeeded()
        {
            return new InstallEvent() { IsCompleted = true, IsCompletedSuccessfully = true };
        }

        public static InstallEvent Message(String message)
        {
            return new InstallEvent() { IsCompleted = false, IsCompletedSuccessfully = false, DisplayMessage = message };
        }
    }

    public class InstallClient : Jalvivik.ObjectModule.QueueBase, Jalvivik.ObjectModule.Net.IClientCallbacks
    {
        /// <summary>
        /// Invoked from onNewQueueObject for progress and from Prepare or WaitToFinish for
        /// outcomes; every call site uses ?. so a null callback is allowed.
        /// </summary>
        private Action<InstallEvent> InstallEventReported;
        private FeatureType _feature;
        private string _channelId;
        readonly bool _logCallbackData = false;

        private DuplexChannelFactory<IClientCallbacksService> _callbackFactory;
        private IClientCallbacksService _callbackProxy;

        /// <summary>
        /// Created only after Prepare succeeds; StopListening signals it to end WaitToFinish early,
        /// and Cleanup disposes it and sets it back to null.
        /// </summary>
        private AutoResetEvent _stopListening;

        /// <summary>
        /// IClientCallback interface member. We get callback from service over this method. Just push the data on a new 
        /// unwrapped queue
        /// </summary>
        /// <param name="channelID"></param>
        /// <param name="data"></param>
        void IClientCallbacks.OnNewData(string channelID, List<string> data)
        {
            if (_logCallbackData)
            {
                foreach (var item in data)
                {
                    Logger.Instance.Trace("Recieved: " + item);
                }
            }

            // The batch is handed to the base queue as is; processing happens later through
            // onNewQueueObject.
            base.Push(data, "");
        }

        public InstallClient(FeatureType feature, string channelId, Action<InstallEvent> callback)
        {
            _feature = feature;
            _channelId = channelId;
            this.InstallEventReported = callback;
        }

        /// <summary>
        /// Blocks until the install call returns or StopListening is called. Returns true with an
        /// empty errorMessage on success or on a stop request; on failure errorMessage holds the
        /// service's text or the connection-error resource.
        /// </summary>
        public bool Install(out string errorMessage)
        {
            // When preparation fails, the failure has already been reported and the install is
            // not attempted.
            if (!Prepare())
            {
                errorMessage = ScanHelper.Resx("JID_MCD_ERROR_CONTROL_CENTER_CONNECTION");
                Cleanup();
                return false;
            }
            var installResult = WaitToFinish(out errorMessage);
            Cleanup();
            return installResult;
        }

        public void StopListening()
        {
            // Does nothing before Prepare has created the event or after Cleanup has cleared it.
            _stopListening?.Set();
        }

        /// <summary>
        /// Every failure inside reports a Failed event with the connection-error text before
        /// returning false, so Install only sets errorMessage and cleans up.
        /// </summary>
        private bool Prepare()
        {
            // Start listening to callback messages
            OnStart(null);

            try
            {
                // Hookup WCF Channel callbacks            
                if (!HoockupWcfClient())
                {
                    this.InstallEventReported?.Invoke(InstallEvent.Failed(ScanHelper.Resx("JID_MCD_ERROR_CONTROL_CENTER_CONNECTION")));
                    return false;
                }

                // If start failed, report the failure
                if (!OnStart(null))
                {
                    this.InstallEventReported?.Invoke(InstallEvent.Failed(ScanHelper.Resx("JID_MCD_ERROR_CONTROL_CENTER_CONNECTION")));
                    return false;
                }

                // The stop event exists only once subscribing and starting have both succeeded, so
                // a StopListening call during a failed Prepare has no effect.
                _stopListening = new AutoResetEvent(false);
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e);
                this.InstallEventReported?.Invoke(InstallEvent.Failed(ScanHelper.Resx("JID_MCD_ERROR_CONTROL_CENTER_CONNECTION")));
                return false;
            }

            return true;
        }

        private void Cleanup()
        {
            // Wait for the thread that is called to send back any result to end before closing channels.
            try
            {
                // OnStop reports the threads to wait for through the list passed in. Each cleanup
                // step swallows its own exceptions so that the later steps, and finally
                // UnhookWcfClient, still run.
                var threads = new List<Thread>();
                OnStop(threads, new List<Task>());

                foreach (var thread in threads)
                {
                    thread.Join();
                }
            }
            catch (Exception){}


            // Unhook WCF Channel callbacks        
            try
            {
                _stopListening?.Close();
            }
            catch (Exception) { }
            try
            {
                _stopListening?.Dispose();
            }
            catch (Exception) { }
            // Cleared so a later StopListening call finds no event to set.
            _stopListening = null;

            UnhookWcfClient();
        }

        private bool WaitToFinish(out string errorMessage)
        {
            // Both tasks are created unstarted and started below; the install task packs
            // InstallNow's result and error text into a tuple because a lambda can't return
            // through an out parameter.
            Task<Tuple<bool, string>> installTask = new Task<Tuple<bool, string>>(() =>
            {
                string msg;
                return new Tuple<bool, string>(InstallNow(out msg), msg);
            });
            Task stopTask = new Task(() =>
            {
                _stopListening?.WaitOne();
            });

            // Install task
            installTask.Start();

            // Wait for a callback from Control Center or for a result
            stopTask.Start();

            // Whichever task finishes first decides the outcome. Example: StopListening during a
            // long install lets the stop task win, so this returns true with an empty message and
            // reports no event, and the install task's result is never read.
            var task = Task.WhenAny(installTask, stopTask);
            task.Wait();

            if (task.Result == installTask)
            {
                var result = installTask.Result.Item1;
                var message = installTask.Result.Item2;

                if (result)
                {
                    this.InstallEventReported?.Invoke(InstallEvent.Succeeded());
                    errorMessage = string.Empty;
                    return true;
                }
                else
                {
                    this.InstallEventReported?.Invoke(InstallEvent.Failed(message));
                    errorMessage = message;
                    return false;
                }
            }
            else
            {
                errorMessage = string.Empty;
                return true; // cancelled purposefully
            }
        }

        /// <summary>
        /// Returns false on any failure, logging the step that failed; the factory and proxy fields
        /// may already be set then, and UnhookWcfClient deals with them during Cleanup.
        /// </summary>
        private bool HoockupWcfClient()
        {
            Logger.Instance.Trace("Subscribing to callbacks");

            try
            {
                // To receive callbacks, we need to run a DuplexChannel and service
                var ccctxt = new InstanceContext(this);
                // The InstanceContext wraps this object, so callbacks the service sends over this
                // duplex named-pipe channel arrive in OnNewData.
                _callbackFactory = new DuplexChannelFactory<IClientCallbacksService>(
                    ccctxt,
                    new NetNamedPipeBinding("NetPipeBindingControlCenter"),
                    new EndpointAddress("net.pipe://localhost/Jalvivik.ControlCenter.Net/ClientCallbacksService"));

                if (_callbackFactory == null)
                {
                    Logger.Instance.Error("Failed creating ClientCallback factory");
                    return false;
                }

                // Create a channel
                _callbackProxy = _callbackFactory.CreateChannel();
                if (_callbackProxy == null)
                {
                    Logger.Instance.Error("Failed creating ClientCallback channel.");
                    return false;
                }

                // Now subscribe
                if (!_callbackProxy.Subscribe(GlobalVar.TD_SECURITY_TOKEN, _channelId))
                {
                    Logger.Instance.Error("Failed to subscribe. Subscribe returned false.");
                    return false;
                }
                Logger.Instance.Trace($"Subscribed to channel:{_channelId} for FeatureType:{_feature}");
                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Exception -", e);
                return false;
            }
        }

        private void UnhookWcfClient()
        {
            // UnSubscribe is attempted only when a proxy was created, and Close only when a
            // factory exists, so this also runs after a partial hook-up; errors are logged or
            // ignored.
            Logger.Instance.Trace("Cleaning up and unSubscribing channel: " + (String.IsNullOrEmpty(_channelId) ? "_NULL_" : _channelId));
            if (_callbackProxy != null)
            {
                try
                {
                    _callbackProxy.UnSubscribe(GlobalVar.TD_SECURITY_TOKEN, _channelId);
                }
                catch (Exception e)
                {
                    Logger.Instance.Error("Cleanup UnSubscribe Error - " + _channelId + ", " + e.Message);
                }
            }

            if (_callbackFactory != null)
            {
                try
                {
                    _callbackFactory.Close();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Uses its own features channel, separate from the callback channel and disposed by the
        /// using block, and passes the same channel id the callback subscription uses.
        /// </summary>
        private bool InstallNow(out string error)
        {
            try
            {
                // Create channel 
                using (var channelFactory = new ChannelFactory<IFeaturesService>(
                    new NetNamedPipeBinding("NetPipeBindingControlCenter"),
                    new EndpointAddress("net.pipe://localhost/Jalvivik.ControlCenter.Net/FeaturesService")))
                {
                    channelFactory.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());
                    var channel = channelFactory.CreateChannel();

                    if (channel == null)
                    {
                        Logger.Instance.Error("MileroInstallClient.Install - Failed creating Features channel.");
                        error = ScanHelper.Resx("JID_MCD_ERROR_CONTROL_CENTER_CONNECTION");
                        return false;
                    }

                    // On a false return, error holds whatever text the service set.
                    if (!channel.Install(_feature.GetFeatureType(), _channelId, out error))
                    {
                        Logger.Instance.Error("MileroInstallClient.Install - Install failed.");
                        return false;
                    }

                    return true;
                }
            }
            catch (Exception e)
            {
                // Any exception, including a pipe failure, maps to the connection-error resource
                // text.
                Logger.Instance.Error("Error - " + e.Message);
                error = ScanHelper.Resx("JID_MCD_ERROR_CONTROL_CENTER_CONNECTION");
                return false;
            }
        }

        /// <summary>
        /// Only packets with a non-empty DisplayMessage raise an event, as a message; packets that
        /// fail to parse are dropped without notice. Completion never comes from here.
        /// </summary>
        public override void onNewQueueObject(string data)
        {
            try
            {
                var genericPacket = GenericPacket.GetPacketEx(data, false);
                if (!String.IsNullOrEmpty(genericPacket.DisplayMessage))
                {
                    this.InstallEventReported?.Invoke(InstallEvent.Message(genericPacket.DisplayMessage));
                }
            }
            catch
            {
            }
        }


    }

}
