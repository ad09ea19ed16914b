namespace Jalvivik.BackupRestore.EntityMonitoringService {
    
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="GetMonitoringEvents", WrapperNamespace="sosonlinebackup.com", IsWrapped=true)]
    public partial class GetMonitoringEventsRequest {
        
        [System.ServiceModel.MessageHeaderAttribute(Namespace="sosonlinebackup.com")]
        public AuthHeader AuthHeader;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="sosonlinebackup.com", Order=0)]
        public GetEntityMonitoringEventsRequest request;
        
        public GetMonitoringEventsRequest() {
        }
    }
}
