namespace Jalvivik.BackupRestore.AccountManagementService {
    
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="GetAuthenticationTokenResponse", WrapperNamespace="sosonlinebackup.com", IsWrapped=true)]
    public partial class GetAuthenticationTokenResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="sosonlinebackup.com", Order=0)]
        public GetAuthenticationTokenResult GetAuthenticationTokenResult;
        
        public GetAuthenticationTokenResponse() {
        }
    }
}
