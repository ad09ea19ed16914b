/*
 * Acts as the client for the messages service. Each implemented call opens its own ChannelFactory
 * for the named service, using the binding and address chosen from the ControlCenterBaseAddress
 * setting. It then adds CProcessAuthenticationBehavior to the endpoint, creates a channel,
 * forwards the call with its arguments unchanged and returns the service's answer. The factory is
 * disposed when the call returns, so no connection is kept between calls and the class holds no
 * instance state. SendWSAEventFromIPM is static and takes a different route: it wraps one event
 * for a message into an OperationPacket and sends it as JSON to the features service, logging any
 * failure instead of throwing it.
 */
using Jalvivik.Common;
using Jalvivik.MessangerTng.WPF.Views;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.CloudEvents;
using Jalvivik.ObjectModule.Messages;
using Jalvivik.ObjectModule.Net;
using Jalvivik.ObjectModule.Packets.Common;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.Threading.Tasks;

namespace Jalvivik.Messanger.DA
{
    public class MessagesDataAccess : IMessagesService, IBaseProduct
    {
        /// <summary>
        /// The service's endpoints: net.pipe with the NetPipeBindingControlCenter binding. The
        /// setting ControlCenterBaseAddress (e.g. http://127.0.0.1:8733/Jalvivik.ControlCenter.Net/)
        /// points the calls at http endpoints of the same contracts instead, for a run under Mono,
        /// whose net.pipe client does not work.
        /// </summary>
        internal static Binding ControlCenterBinding()
        {
            // ControlCenterAddress tests the same setting in the same way, so a call always pairs
            // a pipe binding with a net.pipe address, or an http binding with an http address.
            string baseAddress = ConfigurationManager.AppSettings["ControlCenterBaseAddress"];
            // The cast gives both branches of the conditional a common type. The http binding's
            // receive limit is raised from its 65536-byte default to int.MaxValue, so large
            // replies are not rejected.
            return string.IsNullOrEmpty(baseAddress)
                ? (Binding)new NetNamedPipeBinding("NetPipeBindingControlCenter")
                : new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue };
        }

        /// <summary>
        /// Builds the endpoint for one service name. TrimEnd lets the setting end with or without
        /// slashes, so a base of X/ or X both give X/FeaturesService, never X//FeaturesService.
        /// Without the setting, the service sits under the local named-pipe base.
        /// </summary>
        internal static EndpointAddress ControlCenterAddress(string service)
        {
            string baseAddress = ConfigurationManager.AppSettings["ControlCenterBaseAddress"];
            return new EndpointAddress(string.IsNullOrEmpty(baseAddress)
                ? "net.pipe://localhost/Jalvivik.ControlCenter.Net/" + service
                : baseAddress.TrimEnd('/') + "/" + service);
        }

        /// <summary>
        /// SendWSAEventFromIPM
        /// </summary>
        /// <param name="eventType"></param>
        /// <param name="ipm"></param>
        public static void SendWSAEventFromIPM(EventAction eventType, InProductMessageV2 ipm)
        {
            OperationPacket packet = new OperationPacket();
            try
            {
                // Only the IPMProductDetails and IPMFullList event types map to the UI location;
                // any other message type sends WSAEventLocation.Invalid.
                WSAEventLocation l = WSAEventLocation.Invalid;
                if (ipm.EventType == EventType.IPMProductDetails)
                    l = WSAEventLocation.UI;
                else if (ipm.EventType == EventType.IPMFullList)
                    l = WSAEventLocation.UI;

                // The packet carries exactly one event. Its action is the caller's eventType, and
                // its campaign_id and transactional flag are copied from the message.
                packet.operarionID = OperationPacket.OperationID.SendEvent;
                packet.FeatureType = ipm.FeatureType;
                packet.WSAEventsData = new List<OperationPacket.WSAEventData>
                {
                    new OperationPacket.WSAEventData
                    {
                        action = eventType,
                        campaign_id = ipm.ID,
                        location = l,
                        transactional = ipm.Transactional
                    }
                };
            }
            catch (Exception ex)
            {
                // A failure while building the packet, such as a null ipm, is logged and nothing
                // is sent.
                Logger.Instance.Error("SendWSAEventFromIPM - Exception- ", ex);
                return;
            }

            try
            {
                // Sending sits in its own try, so connection and send failures are logged apart
                // from packet-building ones.
                using (ChannelFactory<IFeaturesService> foo = new ChannelFactory<IFeaturesService>(
                    ControlCenterBinding(),
                    ControlCenterAddress("FeaturesService")))
                {
                    // Endpoint behaviors have to be in place before CreateChannel opens the
                    // factory.
                    foo.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());
                    var channel = foo.CreateChannel();
                    // The features service receives the message's FeatureType alongside the JSON
                    // packet; its return value is not used.
                    channel.ExecuteOperation(ipm.FeatureType, packet.ToJson());
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so the caller cannot tell whether the event
                // reached the service.
                Logger.Instance.Error("SendEvent - Exception- ", ex);
            }
        }

        /// <summary>
        /// GetMessage
        /// </summary>
        /// <param name="messageID"></param>
        /// <returns></returns>
        public InProductMessage GetMessage(string messageID)
        {
            // Exceptions are not caught here, so a connection or service fault reaches the caller.
            // A null result is what makes ResolveIPM fall back to GetMessageV2.
            using (ChannelFactory<IMessagesService> foo = new ChannelFactory<IMessagesService>(
                ControlCenterBinding(),
                ControlCenterAddress("MessagesService")))
            {
                foo.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());
                var channel = foo.CreateChannel();
                return channel.GetMessage(messageID);
            }
        }

        /// <summary>
        /// List
        /// </summary>
        /// <param name="nodeId"></param>
        /// <param name="productType"></param>
        /// <param name="screenHeight"></param>
        /// <param name="screenWidth"></param>
        /// <returns></returns>
        public string List(string nodeId, ProductType productType, string screenHeight, string screenWidth)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// List
        /// </summary>
        /// <param name="nodeId"></param>
        /// <param name="productType"></param>
        /// <returns></returns>
        public string List(string nodeId, ProductType productType)
        {
            throw new NotImplementedException();
        }

        #region IBaseProduct

        /// <summary>
        /// OnEarlyResume
        /// </summary>
        /// <returns></returns>
        public bool OnEarlyResume()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// OnResume
        /// </summary>
        /// <returns></returns>
        public bool OnResume()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// OnSchedulerNotify
        /// </summary>
        /// <param name="args"></param>
        public void OnSchedulerNotify(RunTaskArgs args)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// OnStart
        /// </summary>
        /// <param name="privateData"></param>
        /// <returns></returns>
        public bool OnStart(object privateData = null)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// OnStop
        /// </summary>
        /// <param name="threads"></param>
        /// <param name="tasks"></param>
        /// <returns></returns>
        public bool OnStop(List<Thread> threads, List<Task> tasks)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// OnSuspend
        /// </summary>
        /// <returns></returns>
        public bool OnSuspend()
        {
            throw new NotImplementedException();
        }

        #endregion IBaseProduct

        /// <summary>
        /// Uses the same per-call channel pattern as GetMessage against the MessagesService
        /// endpoint; the bool comes straight from the service.
        /// </summary>
        public bool ShowMessage(string messageID)
        {
            using (ChannelFactory<IMessagesService> foo = new ChannelFactory<IMessagesService>(
                ControlCenterBinding(),
                ControlCenterAddress("MessagesService")))
            {
                foo.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());
                var channel = foo.CreateChannel();
                return channel.ShowMessage(messageID);
            }
        }

        /// <summary>
        /// Forwards the message's result to the service in a single call and returns the service's
        /// bool.
        /// </summary>
        public bool SetMessageResult(string messageID, MessageResult messageResult)
        {
            using (ChannelFactory<IMessagesService> foo = new ChannelFactory<IMessagesService>(
                ControlCenterBinding(),
                ControlCenterAddress("MessagesService")))
            {
                foo.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());
                var channel = foo.CreateChannel();
                return channel.SetMessageResult(messageID, messageResult);
            }
        }

        public List<string> RequestMessage(ProductType productType, MessageRequestType messageType)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// callerProcessID is passed through as given; InteractivityVM supplies its own process ID
        /// here.
        /// </summary>
        public InProductMessageV2 GetMessageV2(string messageID, int callerProcessID)
        {
            using (ChannelFactory<IMessagesService> foo = new ChannelFactory<IMessagesService>(
                ControlCenterBinding(),
                ControlCenterAddress("MessagesService")))
            {
                foo.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());
                var channel = foo.CreateChannel();
                return channel.GetMessageV2(messageID, callerProcessID);
            }
        }

        /// <summary>
        /// Sends the whole message object in one call and returns the service's bool.
        /// </summary>
        public bool ReportUserActionsV2(InProductMessageV2 message)
        {
            using (ChannelFactory<IMessagesService> foo = new ChannelFactory<IMessagesService>(
                ControlCenterBinding(),
                ControlCenterAddress("MessagesService")))
            {
                foo.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());
                var channel = foo.CreateChannel();
                return channel.ReportUserActionsV2(message);
            }
        }

        /// <summary>
        /// InteractivityVM.ApplicationClosing calls this on exit with the V2 message's ID and does
        /// not check the result.
        /// </summary>
        public bool DeleteMessageV2(string messageID)
        {
            using (ChannelFactory<IMessagesService> foo = new ChannelFactory<IMessagesService>(
                ControlCenterBinding(),
                ControlCenterAddress("MessagesService")))
            {
                foo.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());
                var channel = foo.CreateChannel();
                return channel.DeleteMessageV2(messageID);
            }
        }
    }
}
