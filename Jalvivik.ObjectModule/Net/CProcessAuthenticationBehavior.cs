/*
 * Guards the suite's WCF pipe endpoints with a shared-token header. Attaching
 * CProcessAuthenticationBehavior to an endpoint installs one of two inspectors. On a client
 * endpoint, the client inspector adds a ChannelAuth header carrying _authToken to each outgoing
 * request. On a service endpoint, the dispatch inspector checks that header on each incoming
 * request before the operation runs. Both sides must use the same header name, namespace and
 * token, or calls are refused.
 */
using Jalvivik.Common;
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Security;

namespace Jalvivik.ObjectModule.Net
{
    /// <summary>
    /// Endpoint behavior for the service's pipes: on a client endpoint it stamps every call with
    /// the shared token, on a service endpoint it refuses calls that lack it.
    /// </summary>
    public class CProcessAuthenticationBehavior : IEndpointBehavior
    {
        /// <summary>
        /// The token the suite's own processes share; both sides are built from this file.
        /// </summary>
        internal static readonly Guid _authToken = new Guid("5E0C2A4D-8F3B-4C71-9A26-D41B7E93F0A8");

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
            // The client inspector keeps no state, so one instance serves every call made through
            // this endpoint.
            clientRuntime.MessageInspectors.Add(new CProcessAuthenticationClientInspector());
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            endpointDispatcher.DispatchRuntime.MessageInspectors.Add(new CProcessAuthenticationDispatchInspector());
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }
    }

    internal class CProcessAuthenticationClientInspector : IClientMessageInspector
    {
        public void AfterReceiveReply(ref Message reply, object correlationState)
        {

        }

        public object BeforeSendRequest(ref Message request, IClientChannel channel)
        {
            // The header name and namespace here must match the ones GetHeader uses on the
            // dispatch side.
            MessageHeader val = MessageHeader.CreateHeader("ChannelAuth", "http://NordeVik.com/ISS", CProcessAuthenticationBehavior._authToken);
            request.Headers.Add(val);
            return null;
        }
    }

    internal class CProcessAuthenticationDispatchInspector : IDispatchMessageInspector
    {
        public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
        {
            try
            {
                // GetHeader throws when no header with this name and namespace is present, so a
                // missing header reaches the same catch as a wrong token.
                var header = OperationContext.Current.IncomingMessageHeaders.GetHeader<Guid>("ChannelAuth", "http://NordeVik.com/ISS");

                if (header != CProcessAuthenticationBehavior._authToken)
                {
                    throw new Exception("Invalid authetication token.");
                }
            }
            catch (Exception wcfEx)
            {
                // A mismatch and a read failure are both logged with their own message, then
                // replaced by SecurityAccessDeniedException, so the caller gets only the generic
                // denial.
                Logger.Instance.Error("Error - WCF client authetication failed : " + wcfEx.Message);
                throw new SecurityAccessDeniedException("Accees is denied.");
            }

            return null;
        }
        public void BeforeSendReply(ref Message reply, object correlationState)
        {

        }
    }
}
