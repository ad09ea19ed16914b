/*
 * Fetches in-product messages, shows them and records their results by calling a messages service
 * over a local named pipe, and also exposes the product lifecycle members of IBaseProduct.
 * GetMessage, ShowMessage and SetMessageResult follow one pattern: build a ChannelFactory for the
 * service contract, attach an authentication behavior to its endpoint, create a channel, make one
 * call and return its result. No state is shared between these calls, because each one opens and
 * disposes its own factory, so callers need no setup order.
 */
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Messages;
using Jalvivik.ObjectModule.Net;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Jalvivik.Messanger.DA
{
    /// <summary>
    /// Implements the same contract that it calls through the pipe, so callers can use it wherever
    /// that contract is expected.
    /// </summary>
    public class MessagesDataAccess : Jalvivik.ObjectModule.Net.IMessagesService, IBaseProduct
    {
        public InProductMessage GetMessage(string messageID)
        {
            // The binding takes its settings from the application configuration entry with that
            // name, so a missing entry fails here. The using block disposes the factory, and with
            // it the channel, once the call returns.
            using (ChannelFactory<Jalvivik.ObjectModule.Net.IMessagesService> messageServiceFactory = new ChannelFactory<Jalvivik.ObjectModule.Net.IMessagesService>(new NetNamedPipeBinding("NetPipeBindingControlCenter"), new EndpointAddress("net.pipe://localhost/Jalvivik.ControlCenter.Net/MessagesService")))
            {
                // The behavior has to be added before CreateChannel, because creating the channel
                // opens the factory and an opened factory no longer accepts endpoint changes.
                messageServiceFactory.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());
                Jalvivik.ObjectModule.Net.IMessagesService contract = messageServiceFactory.CreateChannel();
                // Any communication or service fault from the remote call propagates to the
                // caller, since nothing here catches it.
                return contract.GetMessage(messageID);
            }
        }

        public bool ShowMessage(string messageID)
        {
            using (ChannelFactory<Jalvivik.ObjectModule.Net.IMessagesService> messageServiceFactory = new ChannelFactory<Jalvivik.ObjectModule.Net.IMessagesService>(new NetNamedPipeBinding("NetPipeBindingControlCenter"), new EndpointAddress("net.pipe://localhost/Jalvivik.ControlCenter.Net/MessagesService")))
            {
                messageServiceFactory.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());
                Jalvivik.ObjectModule.Net.IMessagesService contract = messageServiceFactory.CreateChannel();
                return contract.ShowMessage(messageID);
            }
        }

        /// <summary>
        /// Follows the same per-call factory pattern as GetMessage, and the returned bool is
        /// whatever the service reports.
        /// </summary>
        public bool SetMessageResult(string messageID, MessageResult messageResult)
        {
            using (ChannelFactory<Jalvivik.ObjectModule.Net.IMessagesService> messageServiceFactory = new ChannelFactory<Jalvivik.ObjectModule.Net.IMessagesService>(new NetNamedPipeBinding("NetPipeBindingControlCenter"), new EndpointAddress("net.pipe://localhost/Jalvivik.ControlCenter.Net/MessagesService")))
            {
                messageServiceFactory.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());
                Jalvivik.ObjectModule.Net.IMessagesService contract = messageServiceFactory.CreateChannel();
                return contract.SetMessageResult(messageID, messageResult);
            }
        }

        public List<string> RequestMessage(ProductType productType, MessageRequestType messageType)
        {
            throw new System.NotImplementedException();
        }

        public string List(string nodeId, ProductType productType, string screenHeight, string screenWidth)
        {
            throw new System.NotImplementedException();
        }

        public string List(string nodeId, ProductType productType)
        {
            throw new System.NotImplementedException();
        }

        public bool OnEarlyResume()
        {
            throw new System.NotImplementedException();
        }

        public bool OnResume()
        {
            throw new System.NotImplementedException();
        }

        public void OnSchedulerNotify(RunTaskArgs args)
        {
            throw new System.NotImplementedException();
        }

        public bool OnStart(object privateData = null)
        {
            throw new System.NotImplementedException();
        }

        public bool OnStop(List<Thread> threads, List<Task> tasks)
        {
            throw new System.NotImplementedException();
        }

        public bool OnSuspend()
        {
            throw new System.NotImplementedException();
        }

        public InProductMessageV2 GetMessageV2(string messageID, int callerProcessID)
        {
            throw new System.NotImplementedException();
        }

        public bool ReportUserActionsV2(InProductMessageV2 message)
        {
            throw new System.NotImplementedException();
        }

        public bool DeleteMessageV2(string messageID)
        {
            throw new System.NotImplementedException();
        }

    }
}
