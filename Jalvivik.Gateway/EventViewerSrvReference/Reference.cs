namespace Jalvivik.Gateway.EventViewerSrvReference {
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class EventViewerServiceClient : System.ServiceModel.ClientBase<IEventViewerService>, IEventViewerService {
        
        public EventViewerServiceClient() {
        }
        
        public EventViewerServiceClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public EventViewerServiceClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public EventViewerServiceClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public EventViewerServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public bool ToastNotification(string securityToken, string data) {
            return base.Channel.ToastNotification(securityToken, data);
        }
        
        public System.Threading.Tasks.Task<bool> ToastNotificationAsync(string securityToken, string data) {
            return base.Channel.ToastNotificationAsync(securityToken, data);
        }
    }
}
namespace Jalvivik.Gateway.EventViewerSrvReference {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="EventViewerSrvReference.IEventViewerService")]
    public interface IEventViewerService {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IEventViewerService/ToastNotification", ReplyAction="http://tempuri.org/IEventViewerService/ToastNotificationResponse")]
        bool ToastNotification(string securityToken, string data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IEventViewerService/ToastNotification", ReplyAction="http://tempuri.org/IEventViewerService/ToastNotificationResponse")]
        System.Threading.Tasks.Task<bool> ToastNotificationAsync(string securityToken, string data);
    }
}
