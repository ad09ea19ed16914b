namespace Jalvivik.BackupRestore.EntityMonitoringService {
    
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="GetHistoryRecoveryEvents", WrapperNamespace="sosonlinebackup.com", IsWrapped=true)]
    public partial class GetHistoryRecoveryEventsRequest1 {
        
        [System.ServiceModel.MessageHeaderAttribute(Namespace="sosonlinebackup.com")]
        public AuthHeader AuthHeader;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="sosonlinebackup.com", Order=0)]
        public GetHistoryRecoveryEventsRequest request;
        
        public GetHistoryRecoveryEventsRequest1() {
        }
        
        public GetHistoryRecoveryEventsRequest1(AuthHeader AuthHeader, GetHistoryRecoveryEventsRequest request) {
            this.AuthHeader = AuthHeader;
            this.request = request;
        }
    }
}
