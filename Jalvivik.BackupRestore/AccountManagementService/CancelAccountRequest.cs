namespace Jalvivik.BackupRestore.AccountManagementService {
    
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="CancelAccount", WrapperNamespace="sosonlinebackup.com", IsWrapped=true)]
    public partial class CancelAccountRequest {
        
        [System.ServiceModel.MessageHeaderAttribute(Namespace="sosonlinebackup.com")]
        public AuthHeader AuthHeader;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="sosonlinebackup.com", Order=0)]
        public string userName;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="sosonlinebackup.com", Order=1)]
        public CancelReason cancelReason;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="sosonlinebackup.com", Order=2)]
        public string cancelReasonDetails;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="sosonlinebackup.com", Order=3)]
        public System.Nullable<bool> sendEmailNotification;
        
        public CancelAccountRequest() {
        }
    }
}
