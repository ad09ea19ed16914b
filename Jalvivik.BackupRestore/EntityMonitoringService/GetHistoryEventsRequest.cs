namespace Jalvivik.BackupRestore.EntityMonitoringService {
    
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="GetHistoryEvents", WrapperNamespace="sosonlinebackup.com", IsWrapped=true)]
    public partial class GetHistoryEventsRequest {
        
        [System.ServiceModel.MessageHeaderAttribute(Namespace="sosonlinebackup.com")]
        public AuthHeader AuthHeader;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="sosonlinebackup.com", Order=0)]
        public GetEntityHistoryEventsRequest request;
        
        public GetHistoryEventsRequest() {
        }
        
        public GetHistoryEventsRequest(AuthHeader AuthHeader, GetEntityHistoryEventsRequest request) {
            this.AuthHeader = AuthHeader;
            this.request = request;
        }
    }
}
