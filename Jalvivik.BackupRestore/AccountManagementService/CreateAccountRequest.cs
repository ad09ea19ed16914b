namespace Jalvivik.BackupRestore.AccountManagementService {
    
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="CreateAccount", WrapperNamespace="sosonlinebackup.com", IsWrapped=true)]
    public partial class CreateAccountRequest {
        
        [System.ServiceModel.MessageHeaderAttribute(Namespace="sosonlinebackup.com")]
        public AuthHeader AuthHeader;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="sosonlinebackup.com", Order=0)]
        public string firstName;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="sosonlinebackup.com", Order=1)]
        public string userName;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="sosonlinebackup.com", Order=2)]
        public string password;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="sosonlinebackup.com", Order=3)]
        public string email;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="sosonlinebackup.com", Order=4)]
        public string customerTypeCode;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="sosonlinebackup.com", Order=5)]
        public int paymentPlanID;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="sosonlinebackup.com", Order=6)]
        public string licenseKey;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="sosonlinebackup.com", Order=7)]
        public string localeCode;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="sosonlinebackup.com", Order=8)]
        public string secretQuestion;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="sosonlinebackup.com", Order=9)]
        public string answer;
        
        public CreateAccountRequest() {
        }
    }
}
