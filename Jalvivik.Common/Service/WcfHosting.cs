/*
 * Declares a JSON ping contract and hosts any contract and implementation pair over plain web
 * HTTP. WcfInstanceHost builds a WebServiceHost at the given base URL in OnStartService. It
 * applies an authorization manager, DefaultAuthProvider unless one is passed in, and turns on
 * exception details in faults. OnStopService tears the host down with Abort.
 */
using System;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Web;

namespace Jalvivik.Common.Service
{
    [ServiceContract]
    public interface IWcfPingable
    {
        /// <summary>
        /// A GET to /ping?r=value binds the query value r to request.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/ping?r={request}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        Stream Ping(string request);
    }

    public class WcfPingable : IWcfPingable
    {
        public Stream Ping(string request)
        {
            try
            {
                throw new NotSupportedException();
            }
            catch (Exception ex)
            {

                Logger.Instance.Error(("WcfPingable.Ping : "), ex);
            }
            return null;
        }
    }

    /// <summary>
    /// Grants access to every operation call.
    /// </summary>
    public class DefaultAuthProvider : ServiceAuthorizationManager
    {
        protected override bool CheckAccessCore(OperationContext operationContext)
        {
            return true;
        }
    }


    public class WcfInstanceHost<Interface, InterfaceImpl>
    {
        private Uri _endpointUri;
        private ServiceAuthorizationManager _authProvider = new DefaultAuthProvider();
        WebServiceHost _host;
        public string BaseUrl
        {
            get
            {
                return _endpointUri.ToString();
            }
        }

        /// <summary>
        /// The Uri constructor throws UriFormatException if baseUrl is not an absolute URI.
        /// </summary>
        public WcfInstanceHost(string baseUrl, ServiceAuthorizationManager authProvider = null)
        {
            _endpointUri = new Uri(baseUrl);

            if (authProvider != null)
                _authProvider = authProvider;
        }

        public virtual void OnStartService()
        {
            _host = new WebServiceHost(typeof(InterfaceImpl), _endpointUri);
            // 2097152000 bytes is 2000 × 1048576, so each limit is 2000 MiB. The empty address
            // puts the endpoint at the base URL itself.
            ServiceEndpoint ep = _host.AddServiceEndpoint(typeof(Interface), new WebHttpBinding() { TransferMode = TransferMode.Streamed, MaxReceivedMessageSize = 2097152000, MaxBufferSize = 2097152000, ReaderQuotas = { MaxStringContentLength = 2097152000 } }, "");
            ep.Behaviors.Add(new WebHttpBehavior());
            // The behavior collection holds one behavior per type, so the default
            // ServiceDebugBehavior is removed before a configured one is added below. The
            // authorization step that follows needs the host to already carry a
            // ServiceAuthorizationBehavior, since Find returns null otherwise.
            _host.Description.Behaviors.Remove(typeof(ServiceDebugBehavior));
            // Grant access to anyone in Authenicated
            _host.Description.Behaviors.Find<ServiceAuthorizationBehavior>().ServiceAuthorizationManager = _authProvider;
            _host.Description.Behaviors.Add(new ServiceDebugBehavior() { IncludeExceptionDetailInFaults = true });
            _host.Open();
        }
        public virtual void OnStopService()
        {
            // Abort drops the host immediately without waiting for calls in progress.
            // OnStartService must have run first, or _host is null.
            _host.Abort();
        }
    }
}
