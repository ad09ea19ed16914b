namespace Jalvivik.BackupRestore.AccountManagementService {
    
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="GetHistoryEventsTotals", WrapperNamespace="sosonlinebackup.com", IsWrapped=true)]
    public partial class GetHistoryEventsTotalsRequest {
        
        [System.ServiceModel.MessageHeaderAttribute(Namespace="sosonlinebackup.com")]
        public AuthHeader AuthHeader;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="sosonlinebackup.com", Order=0)]
        public string[] monitoredUsernames;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="sosonlinebackup.com", Order=1)]
        public byte months;
        
        public GetHistoryEventsTotalsRequest() {
        }
        
        public GetHistoryEventsTotalsRequest(AuthHeader AuthHeader, string[] monitoredUsernames, byte months) {
            this.AuthHeader = AuthHeader;
            this.monitoredUsernames = monitoredUsernames;
            this.months = months;
        }
    }
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="UpgradeAccount", WrapperNamespace="sosonlinebackup.com", IsWrapped=true)]
    public partial class UpgradeAccountRequest {
        
        [System.ServiceModel.MessageHeaderAttribute(Namespace="sosonlinebackup.com")]
        public AuthHeader AuthHeader;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="sosonlinebackup.com", Order=0)]
        public string userName;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="sosonlinebackup.com", Order=1)]
        public string password;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="sosonlinebackup.com", Order=2)]
        public int paymentPlanID;
        
        public UpgradeAccountRequest() {
        }
        
        public UpgradeAccountRequest(AuthHeader AuthHeader, string userName, string password, int paymentPlanID) {
            this.AuthHeader = AuthHeader;
            this.userName = userName;
            this.password = password;
            this.paymentPlanID = paymentPlanID;
        }
    }
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="ChangeAccountEmail", WrapperNamespace="sosonlinebackup.com", IsWrapped=true)]
    public partial class ChangeAccountEmailRequest {
        
        [System.ServiceModel.MessageHeaderAttribute(Namespace="sosonlinebackup.com")]
        public AuthHeader AuthHeader;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="sosonlinebackup.com", Order=0)]
        public string userName;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="sosonlinebackup.com", Order=1)]
        public string password;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="sosonlinebackup.com", Order=2)]
        public string email;
        
        public ChangeAccountEmailRequest() {
        }
        
        public ChangeAccountEmailRequest(AuthHeader AuthHeader, string userName, string password, string email) {
            this.AuthHeader = AuthHeader;
            this.userName = userName;
            this.password = password;
            this.email = email;
        }
    }
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(WrapperName="Authenticate", WrapperNamespace="sosonlinebackup.com", IsWrapped=true)]
    public partial class AuthenticateRequest {
        
        [System.ServiceModel.MessageHeaderAttribute(Namespace="sosonlinebackup.com")]
        public AuthHeader AuthHeader;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="sosonlinebackup.com", Order=0)]
        public string userName;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="sosonlinebackup.com", Order=1)]
        public string password;
        
        public AuthenticateRequest() {
        }
        
        public AuthenticateRequest(AuthHeader AuthHeader, string userName, string password) {
            this.AuthHeader = AuthHeader;
            this.userName = userName;
            this.password = password;
        }
    }
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(WrapperName="AuthenticateResponse", WrapperNamespace="sosonlinebackup.com", IsWrapped=true)]
    public partial class AuthenticateResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="sosonlinebackup.com", Order=0)]
        public MethodResult AuthenticateResult;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="sosonlinebackup.com", Order=1)]
        public UserAccountStatus accountStatus;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="sosonlinebackup.com", Order=2)]
        public string backupServerName;
        
        public AuthenticateResponse() {
        }
        
        public AuthenticateResponse(MethodResult AuthenticateResult, UserAccountStatus accountStatus, string backupServerName) {
            this.AuthenticateResult = AuthenticateResult;
            this.accountStatus = accountStatus;
            this.backupServerName = backupServerName;
        }
    }
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="ChangeAccountPassword", WrapperNamespace="sosonlinebackup.com", IsWrapped=true)]
    public partial class ChangeAccountPasswordRequest {
        
        [System.ServiceModel.MessageHeaderAttribute(Namespace="sosonlinebackup.com")]
        public AuthHeader AuthHeader;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="sosonlinebackup.com", Order=0)]
        public string userName;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="sosonlinebackup.com", Order=1)]
        public string password;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="sosonlinebackup.com", Order=2)]
        public string newPassword;
        
        public ChangeAccountPasswordRequest() {
        }
        
        public ChangeAccountPasswordRequest(AuthHeader AuthHeader, string userName, string password, string newPassword) {
            this.AuthHeader = AuthHeader;
            this.userName = userName;
            this.password = password;
            this.newPassword = newPassword;
        }
    }
}
