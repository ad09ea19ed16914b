/*
 * Client for the Control Center messages service over a local named pipe. Each working call builds
 * its own ChannelFactory, attaches CProcessAuthenticationBehavior, creates a channel, makes one
 * call and closes the factory when the using block ends. Only GetMessage, ShowMessage and
 * RequestMessage reach the service. Every other member of the two interfaces throws
 * NotSupportedException. RequestMessage logs failures and returns null, while GetMessage and
 * ShowMessage let exceptions reach the caller.
 */
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Messages;
using Jalvivik.ObjectModule.Net;
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using Jalvivik.Common;

namespace Jalvivik.ManagementConsole.Net
{
    public class MessagesDataAccess : IMessagesService, IBaseProduct
    {
        public InProductMessage GetMessage(string messageID)
        {
            // The string passed to NetNamedPipeBinding names a binding configuration section, and
            // the endpoint address must match the address the service host listens on.
            using (ChannelFactory<IMessagesService> serviceFactory = new ChannelFactory<IMessagesService>(
                new NetNamedPipeBinding("NetPipeBindingControlCenter"),
                new EndpointAddress("net.pipe://localhost/Jalvivik.ControlCenter.Net/MessagesService")))
            {
                // Added before CreateChannel, because the factory is opened, and its behaviors
                // applied, when the first channel is created.
                serviceFactory.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());
                IMessagesService serviceChannel = serviceFactory.CreateChannel();
                // Any communication failure propagates to the caller, unlike RequestMessage.
                InProductMessage messageObj = serviceChannel.GetMessage(messageID);
                return messageObj;
            }
        }

        public bool ShowMessage(string messageID)
        {
            using (ChannelFactory<IMessagesService> serviceFactory = new ChannelFactory<IMessagesService>(
                new NetNamedPipeBinding("NetPipeBindingControlCenter"),
                new EndpointAddress("net.pipe://localhost/Jalvivik.ControlCenter.Net/MessagesService")))
            {
                serviceFactory.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());
                IMessagesService serviceChannel = serviceFactory.CreateChannel();
                bool res = serviceChannel.ShowMessage(messageID);
                return res;
            }
        }

        /// <summary>
        /// Callers must handle a null result, which stands for any failure in building the channel
        /// or making the call.
        /// </summary>
        public List<string> RequestMessage(ProductType productType, MessageRequestType messageType)
        {
            try
            {
                using (ChannelFactory<IMessagesService> serviceFactory = new ChannelFactory<IMessagesService>(
                    new NetNamedPipeBinding("NetPipeBindingControlCenter"),
                    new EndpointAddress("net.pipe://localhost/Jalvivik.ControlCenter.Net/MessagesService")))
                {
                    serviceFactory.Endpoint.Behaviors.Add(new CProcessAuthenticationBehavior());
                    IMessagesService serviceChannel = serviceFactory.CreateChannel();
                    List<string> messages = serviceChannel.RequestMessage(productType, messageType);
                    return messages;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("RequestMessage Error - " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// This client does not accept message results, and calling it always throws.
        /// </summary>
        public bool SetMessageResult(string messageID, MessageResult messageResult)
        {
            throw new NotSupportedException();
        }

        public string List(string nodeId, ProductType productType, string screenHeight, string screenWidth)
        {
            throw new NotSupportedException();
        }

        public string List(string nodeId, ProductType productType)
        {
            throw new NotSupportedException();
        }

        public bool OnEarlyResume()
        {
            throw new NotSupportedException();
        }

        public bool OnResume()
        {
            throw new NotSupportedException();
        }

        public void OnSchedulerNotify(RunTaskArgs args)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The IBaseProduct lifecycle members below all throw, so this type cannot be driven as a
        /// product.
        /// </summary>
        public bool OnStart(object privateData = null)
        {
            throw new NotSupportedException();
        }

        public bool OnStop(List<Thread> threads, List<Task> tasks)
        {
            throw new NotSupportedException();
        }

        public bool OnSuspend()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The V2 message operations are not served by this client either.
        /// </summary>
        public InProductMessageV2 GetMessageV2(string messageID, int callerProcessID)
        {
            throw new NotSupportedException();
        }

        public bool ReportUserActionsV2(InProductMessageV2 message)
        {
            throw new NotSupportedException();
        }

        public bool DeleteMessageV2(string messageID)
        {
            throw new NotSupportedException();
        }
    }

}
