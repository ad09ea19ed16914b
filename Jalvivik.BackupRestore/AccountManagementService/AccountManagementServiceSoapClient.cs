namespace Jalvivik.BackupRestore.AccountManagementService {
    using System.Diagnostics;
    using System.Xml.Serialization;
    using System;
    using System.ComponentModel;
    using System.Threading.Tasks;
    using System.ServiceModel;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class AccountManagementServiceSoapClient : System.ServiceModel.ClientBase<AccountManagementServiceSoap>, AccountManagementServiceSoap {
        
        public AccountManagementServiceSoapClient() {
        }
        
        public AccountManagementServiceSoapClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public AccountManagementServiceSoapClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public AccountManagementServiceSoapClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public AccountManagementServiceSoapClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        CancelAccountResponse AccountManagementServiceSoap.CancelAccount(CancelAccountRequest request) {
            return base.Channel.CancelAccount(request);
        }
        
        public Jalvivik.BackupRestore.AccountManagementService.MethodResult CancelAccount(AuthHeader AuthHeader, string userName, CancelReason cancelReason, string cancelReasonDetails, System.Nullable<bool> sendEmailNotification) {
            CancelAccountRequest inValue = new CancelAccountRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.userName = userName;
            inValue.cancelReason = cancelReason;
            inValue.cancelReasonDetails = cancelReasonDetails;
            inValue.sendEmailNotification = sendEmailNotification;
            CancelAccountResponse retVal = ((AccountManagementServiceSoap)(this)).CancelAccount(inValue);
            return retVal.CancelAccountResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<CancelAccountResponse> AccountManagementServiceSoap.CancelAccountAsync(CancelAccountRequest request) {
            return base.Channel.CancelAccountAsync(request);
        }
        
        public System.Threading.Tasks.Task<CancelAccountResponse> CancelAccountAsync(AuthHeader AuthHeader, string userName, CancelReason cancelReason, string cancelReasonDetails, System.Nullable<bool> sendEmailNotification) {
            CancelAccountRequest inValue = new CancelAccountRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.userName = userName;
            inValue.cancelReason = cancelReason;
            inValue.cancelReasonDetails = cancelReasonDetails;
            inValue.sendEmailNotification = sendEmailNotification;
            return ((AccountManagementServiceSoap)(this)).CancelAccountAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        SuspendAccountResponse AccountManagementServiceSoap.SuspendAccount(SuspendAccountRequest1 request) {
            return base.Channel.SuspendAccount(request);
        }
        
        public Jalvivik.BackupRestore.AccountManagementService.SuspendAccountResult SuspendAccount(Jalvivik.BackupRestore.AccountManagementService.AuthHeader AuthHeader, Jalvivik.BackupRestore.AccountManagementService.SuspendAccountRequest request) {
            SuspendAccountRequest1 inValue = new SuspendAccountRequest1();
            inValue.AuthHeader = AuthHeader;
            inValue.request = ((Jalvivik.BackupRestore.AccountManagementService.SuspendAccountRequest)(request));
            SuspendAccountResponse retVal = ((AccountManagementServiceSoap)(this)).SuspendAccount(inValue);
            return ((Jalvivik.BackupRestore.AccountManagementService.SuspendAccountResult)(retVal.SuspendAccountResult));
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<SuspendAccountResponse> AccountManagementServiceSoap.SuspendAccountAsync(SuspendAccountRequest1 request) {
            return base.Channel.SuspendAccountAsync(request);
        }
        
        public System.Threading.Tasks.Task<SuspendAccountResponse> SuspendAccountAsync(Jalvivik.BackupRestore.AccountManagementService.AuthHeader AuthHeader, Jalvivik.BackupRestore.AccountManagementService.SuspendAccountRequest request) {
            SuspendAccountRequest1 inValue = new SuspendAccountRequest1();
            inValue.AuthHeader = AuthHeader;
            inValue.request = ((Jalvivik.BackupRestore.AccountManagementService.SuspendAccountRequest)(request));
            return ((AccountManagementServiceSoap)(this)).SuspendAccountAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        UnsuspendAccountResponse AccountManagementServiceSoap.UnsuspendAccount(UnsuspendAccountRequest request) {
            return base.Channel.UnsuspendAccount(request);
        }
        
        public Jalvivik.BackupRestore.AccountManagementService.SuspendAccountResult UnsuspendAccount(AuthHeader AuthHeader, Jalvivik.BackupRestore.AccountManagementService.SuspendAccountRequest request) {
            UnsuspendAccountRequest inValue = new UnsuspendAccountRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.request = ((Jalvivik.BackupRestore.AccountManagementService.SuspendAccountRequest)(request));
            UnsuspendAccountResponse retVal = ((AccountManagementServiceSoap)(this)).UnsuspendAccount(inValue);
            return ((Jalvivik.BackupRestore.AccountManagementService.SuspendAccountResult)(retVal.UnsuspendAccountResult));
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<UnsuspendAccountResponse> AccountManagementServiceSoap.UnsuspendAccountAsync(UnsuspendAccountRequest request) {
            return base.Channel.UnsuspendAccountAsync(request);
        }
        
        public System.Threading.Tasks.Task<UnsuspendAccountResponse> UnsuspendAccountAsync(AuthHeader AuthHeader, Jalvivik.BackupRestore.AccountManagementService.SuspendAccountRequest request) {
            UnsuspendAccountRequest inValue = new UnsuspendAccountRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.request = ((Jalvivik.BackupRestore.AccountManagementService.SuspendAccountRequest)(request));
            return ((AccountManagementServiceSoap)(this)).UnsuspendAccountAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        IsAccountExistResponse AccountManagementServiceSoap.IsAccountExist(IsAccountExistRequest request) {
            return base.Channel.IsAccountExist(request);
        }
        
        public Jalvivik.BackupRestore.AccountManagementService.IsAccountExistResult IsAccountExist(AuthHeader AuthHeader, string userName) {
            IsAccountExistRequest inValue = new IsAccountExistRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.userName = userName;
            IsAccountExistResponse retVal = ((AccountManagementServiceSoap)(this)).IsAccountExist(inValue);
            return ((Jalvivik.BackupRestore.AccountManagementService.IsAccountExistResult)(retVal.IsAccountExistResult));
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<IsAccountExistResponse> AccountManagementServiceSoap.IsAccountExistAsync(IsAccountExistRequest request) {
            return base.Channel.IsAccountExistAsync(request);
        }
        
        public System.Threading.Tasks.Task<IsAccountExistResponse> IsAccountExistAsync(AuthHeader AuthHeader, string userName) {
            IsAccountExistRequest inValue = new IsAccountExistRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.userName = userName;
            return ((AccountManagementServiceSoap)(this)).IsAccountExistAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetAccountInfoResponse AccountManagementServiceSoap.GetAccountInfo(GetAccountInfoRequest request) {
            return base.Channel.GetAccountInfo(request);
        }
        
        public Jalvivik.BackupRestore.AccountManagementService.MethodResult GetAccountInfo(AuthHeader AuthHeader, string userName, out NameValuePair[] accountInfo) {
            GetAccountInfoRequest inValue = new GetAccountInfoRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.userName = userName;
            GetAccountInfoResponse retVal = ((AccountManagementServiceSoap)(this)).GetAccountInfo(inValue);
            accountInfo = retVal.accountInfo;
            return retVal.GetAccountInfoResult;
        }
        
        public System.Threading.Tasks.Task<GetAccountInfoResponse> GetAccountInfoAsync(GetAccountInfoRequest request) {
            return base.Channel.GetAccountInfoAsync(request);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetPaymentPlansForAccountUpgradeResponse AccountManagementServiceSoap.GetPaymentPlansForAccountUpgrade(GetPaymentPlansForAccountUpgradeRequest request) {
            return base.Channel.GetPaymentPlansForAccountUpgrade(request);
        }
        
        public Jalvivik.BackupRestore.AccountManagementService.MethodResult GetPaymentPlansForAccountUpgrade(AuthHeader AuthHeader, string userName, out NameValuePair[][] paymentPlans) {
            GetPaymentPlansForAccountUpgradeRequest inValue = new GetPaymentPlansForAccountUpgradeRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.userName = userName;
            GetPaymentPlansForAccountUpgradeResponse retVal = ((AccountManagementServiceSoap)(this)).GetPaymentPlansForAccountUpgrade(inValue);
            paymentPlans = retVal.paymentPlans;
            return retVal.GetPaymentPlansForAccountUpgradeResult;
        }
        
        public System.Threading.Tasks.Task<GetPaymentPlansForAccountUpgradeResponse> GetPaymentPlansForAccountUpgradeAsync(GetPaymentPlansForAccountUpgradeRequest request) {
            return base.Channel.GetPaymentPlansForAccountUpgradeAsync(request);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetAccountPaymentsResponse AccountManagementServiceSoap.GetAccountPayments(GetAccountPaymentsRequest request) {
            return base.Channel.GetAccountPayments(request);
        }
        
        public Jalvivik.BackupRestore.AccountManagementService.MethodResult GetAccountPayments(AuthHeader AuthHeader, string userName, out NameValuePair[][] payments) {
            GetAccountPaymentsRequest inValue = new GetAccountPaymentsRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.userName = userName;
            GetAccountPaymentsResponse retVal = ((AccountManagementServiceSoap)(this)).GetAccountPayments(inValue);
            payments = retVal.payments;
            return retVal.GetAccountPaymentsResult;
        }
        
        public System.Threading.Tasks.Task<GetAccountPaymentsResponse> GetAccountPaymentsAsync(GetAccountPaymentsRequest request) {
            return base.Channel.GetAccountPaymentsAsync(request);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetAccountUsedSpaceResponse AccountManagementServiceSoap.GetAccountUsedSpace(GetAccountUsedSpaceRequest request) {
            return base.Channel.GetAccountUsedSpace(request);
        }
        
        public Jalvivik.BackupRestore.AccountManagementService.MethodResult GetAccountUsedSpace(AuthHeader AuthHeader, string userName, out long usedSpaceInKB) {
            GetAccountUsedSpaceRequest inValue = new GetAccountUsedSpaceRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.userName = userName;
            GetAccountUsedSpaceResponse retVal = ((AccountManagementServiceSoap)(this)).GetAccountUsedSpace(inValue);
            usedSpaceInKB = retVal.usedSpaceInKB;
            return retVal.GetAccountUsedSpaceResult;
        }
        
        public System.Threading.Tasks.Task<GetAccountUsedSpaceResponse> GetAccountUsedSpaceAsync(GetAccountUsedSpaceRequest request) {
            return base.Channel.GetAccountUsedSpaceAsync(request);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetAccountUsedSpaceBySystemResponse AccountManagementServiceSoap.GetAccountUsedSpaceBySystem(GetAccountUsedSpaceBySystemRequest1 request) {
            return base.Channel.GetAccountUsedSpaceBySystem(request);
        }
        
        public Jalvivik.BackupRestore.AccountManagementService.GetAccountUsedSpaceBySystemResult GetAccountUsedSpaceBySystem(Jalvivik.BackupRestore.AccountManagementService.AuthHeader AuthHeader, Jalvivik.BackupRestore.AccountManagementService.GetAccountUsedSpaceBySystemRequest request) {
            GetAccountUsedSpaceBySystemRequest1 inValue = new GetAccountUsedSpaceBySystemRequest1();
            inValue.AuthHeader = AuthHeader;
            inValue.request = ((Jalvivik.BackupRestore.AccountManagementService.GetAccountUsedSpaceBySystemRequest)(request));
            GetAccountUsedSpaceBySystemResponse retVal = ((AccountManagementServiceSoap)(this)).GetAccountUsedSpaceBySystem(inValue);
            return ((Jalvivik.BackupRestore.AccountManagementService.GetAccountUsedSpaceBySystemResult)(retVal.GetAccountUsedSpaceBySystemResult));
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<GetAccountUsedSpaceBySystemResponse> AccountManagementServiceSoap.GetAccountUsedSpaceBySystemAsync(GetAccountUsedSpaceBySystemRequest1 request) {
            return base.Channel.GetAccountUsedSpaceBySystemAsync(request);
        }
        
        public System.Threading.Tasks.Task<GetAccountUsedSpaceBySystemResponse> GetAccountUsedSpaceBySystemAsync(Jalvivik.BackupRestore.AccountManagementService.AuthHeader AuthHeader, Jalvivik.BackupRestore.AccountManagementService.GetAccountUsedSpaceBySystemRequest request) {
            GetAccountUsedSpaceBySystemRequest1 inValue = new GetAccountUsedSpaceBySystemRequest1();
            inValue.AuthHeader = AuthHeader;
            inValue.request = ((Jalvivik.BackupRestore.AccountManagementService.GetAccountUsedSpaceBySystemRequest)(request));
            return ((AccountManagementServiceSoap)(this)).GetAccountUsedSpaceBySystemAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetPaymentPlansResponse AccountManagementServiceSoap.GetPaymentPlans(GetPaymentPlansRequest1 request) {
            return base.Channel.GetPaymentPlans(request);
        }
        
        public Jalvivik.BackupRestore.AccountManagementService.GetPaymentPlansResult GetPaymentPlans(AuthHeader AuthHeader, GetPaymentPlansRequest request) {
            GetPaymentPlansRequest1 inValue = new GetPaymentPlansRequest1();
            inValue.AuthHeader = AuthHeader;
            inValue.request = request;
            GetPaymentPlansResponse retVal = ((AccountManagementServiceSoap)(this)).GetPaymentPlans(inValue);
            return retVal.GetPaymentPlansResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<GetPaymentPlansResponse> AccountManagementServiceSoap.GetPaymentPlansAsync(GetPaymentPlansRequest1 request) {
            return base.Channel.GetPaymentPlansAsync(request);
        }
        
        public System.Threading.Tasks.Task<GetPaymentPlansResponse> GetPaymentPlansAsync(AuthHeader AuthHeader, Jalvivik.BackupRestore.AccountManagementService.GetPaymentPlansRequest request) {
            GetPaymentPlansRequest1 inValue = new GetPaymentPlansRequest1();
            inValue.AuthHeader = AuthHeader;
            inValue.request = request;
            return ((AccountManagementServiceSoap)(this)).GetPaymentPlansAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetAllAccountsResponse AccountManagementServiceSoap.GetAllAccounts(GetAllAccountsRequest1 request) {
            return base.Channel.GetAllAccounts(request);
        }
        
        public Jalvivik.BackupRestore.AccountManagementService.GetAllAccountsResult GetAllAccounts(AuthHeader AuthHeader, Jalvivik.BackupRestore.AccountManagementService.GetAllAccountsRequest request) {
            GetAllAccountsRequest1 inValue = new GetAllAccountsRequest1();
            inValue.AuthHeader = AuthHeader;
            inValue.request = ((Jalvivik.BackupRestore.AccountManagementService.GetAllAccountsRequest)(request));
            GetAllAccountsResponse retVal = ((AccountManagementServiceSoap)(this)).GetAllAccounts(inValue);
            return ((Jalvivik.BackupRestore.AccountManagementService.GetAllAccountsResult)(retVal.GetAllAccountsResult));
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<GetAllAccountsResponse> AccountManagementServiceSoap.GetAllAccountsAsync(GetAllAccountsRequest1 request) {
            return base.Channel.GetAllAccountsAsync(request);
        }
        
        public System.Threading.Tasks.Task<GetAllAccountsResponse> GetAllAccountsAsync(AuthHeader AuthHeader, Jalvivik.BackupRestore.AccountManagementService.GetAllAccountsRequest request) {
            GetAllAccountsRequest1 inValue = new GetAllAccountsRequest1();
            inValue.AuthHeader = AuthHeader;
            inValue.request = ((Jalvivik.BackupRestore.AccountManagementService.GetAllAccountsRequest)(request));
            return ((AccountManagementServiceSoap)(this)).GetAllAccountsAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        CreateAccountResponse AccountManagementServiceSoap.CreateAccount(CreateAccountRequest request) {
            return base.Channel.CreateAccount(request);
        }
        
        public Jalvivik.BackupRestore.AccountManagementService.MethodResult CreateAccount(AuthHeader AuthHeader, string firstName, string userName, string password, string email, string customerTypeCode, int paymentPlanID, string licenseKey, string localeCode, string secretQuestion, string answer) {
            CreateAccountRequest inValue = new CreateAccountRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.firstName = firstName;
            inValue.userName = userName;
            inValue.password = password;
            inValue.email = email;
            inValue.customerTypeCode = customerTypeCode;
            inValue.paymentPlanID = paymentPlanID;
            inValue.licenseKey = licenseKey;
            inValue.localeCode = localeCode;
            inValue.secretQuestion = secretQuestion;
            inValue.answer = answer;
            CreateAccountResponse retVal = ((AccountManagementServiceSoap)(this)).CreateAccount(inValue);
            return retVal.CreateAccountResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<CreateAccountResponse> AccountManagementServiceSoap.CreateAccountAsync(CreateAccountRequest request) {
            return base.Channel.CreateAccountAsync(request);
        }
        
        public System.Threading.Tasks.Task<CreateAccountResponse> CreateAccountAsync(AuthHeader AuthHeader, string firstName, string userName, string password, string email, string customerTypeCode, int paymentPlanID, string licenseKey, string localeCode, string secretQuestion, string answer) {
            CreateAccountRequest inValue = new CreateAccountRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.firstName = firstName;
            inValue.userName = userName;
            inValue.password = password;
            inValue.email = email;
            inValue.customerTypeCode = customerTypeCode;
            inValue.paymentPlanID = paymentPlanID;
            inValue.licenseKey = licenseKey;
            inValue.localeCode = localeCode;
            inValue.secretQuestion = secretQuestion;
            inValue.answer = answer;
            return ((AccountManagementServiceSoap)(this)).CreateAccountAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        CreateUltraSafeAccountResponse AccountManagementServiceSoap.CreateUltraSafeAccount(CreateUltraSafeAccountRequest request) {
            return base.Channel.CreateUltraSafeAccount(request);
        }
        
        public Jalvivik.BackupRestore.AccountManagementService.MethodResult CreateUltraSafeAccount(AuthHeader AuthHeader, string firstName, string userName, string password, string email, string customerTypeCode, int paymentPlanID, string licenseKey, string localeCode) {
            CreateUltraSafeAccountRequest inValue = new CreateUltraSafeAccountRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.firstName = firstName;
            inValue.userName = userName;
            inValue.password = password;
            inValue.email = email;
            inValue.customerTypeCode = customerTypeCode;
            inValue.paymentPlanID = paymentPlanID;
            inValue.licenseKey = licenseKey;
            inValue.localeCode = localeCode;
            CreateUltraSafeAccountResponse retVal = ((AccountManagementServiceSoap)(this)).CreateUltraSafeAccount(inValue);
            return retVal.CreateUltraSafeAccountResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<CreateUltraSafeAccountResponse> AccountManagementServiceSoap.CreateUltraSafeAccountAsync(CreateUltraSafeAccountRequest request) {
            return base.Channel.CreateUltraSafeAccountAsync(request);
        }
        
        public System.Threading.Tasks.Task<CreateUltraSafeAccountResponse> CreateUltraSafeAccountAsync(AuthHeader AuthHeader, string firstName, string userName, string password, string email, string customerTypeCode, int paymentPlanID, string licenseKey, string localeCode) {
            CreateUltraSafeAccountRequest inValue = new CreateUltraSafeAccountRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.firstName = firstName;
            inValue.userName = userName;
            inValue.password = password;
            inValue.email = email;
            inValue.customerTypeCode = customerTypeCode;
            inValue.paymentPlanID = paymentPlanID;
            inValue.licenseKey = licenseKey;
            inValue.localeCode = localeCode;
            return ((AccountManagementServiceSoap)(this)).CreateUltraSafeAccountAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        CreateAccountByPartnerLicenseKeyResponse AccountManagementServiceSoap.CreateAccountByPartnerLicenseKey(CreateAccountByPartnerLicenseKeyRequest request) {
            return base.Channel.CreateAccountByPartnerLicenseKey(request);
        }
        
        public Jalvivik.BackupRestore.AccountManagementService.MethodResult CreateAccountByPartnerLicenseKey(AuthHeader AuthHeader, string firstName, string userName, string password, string email, string licenseKey, string partnerLicenseKey, string localeCode, bool isUltraSafe, string secretQuestion, string answer) {
            CreateAccountByPartnerLicenseKeyRequest inValue = new CreateAccountByPartnerLicenseKeyRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.firstName = firstName;
            inValue.userName = userName;
            inValue.password = password;
            inValue.email = email;
            inValue.licenseKey = licenseKey;
            inValue.partnerLicenseKey = partnerLicenseKey;
            inValue.localeCode = localeCode;
            inValue.isUltraSafe = isUltraSafe;
            inValue.secretQuestion = secretQuestion;
            inValue.answer = answer;
            CreateAccountByPartnerLicenseKeyResponse retVal = ((AccountManagementServiceSoap)(this)).CreateAccountByPartnerLicenseKey(inValue);
            return retVal.CreateAccountByPartnerLicenseKeyResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<CreateAccountByPartnerLicenseKeyResponse> AccountManagementServiceSoap.CreateAccountByPartnerLicenseKeyAsync(CreateAccountByPartnerLicenseKeyRequest request) {
            return base.Channel.CreateAccountByPartnerLicenseKeyAsync(request);
        }
        
        public System.Threading.Tasks.Task<CreateAccountByPartnerLicenseKeyResponse> CreateAccountByPartnerLicenseKeyAsync(AuthHeader AuthHeader, string firstName, string userName, string password, string email, string licenseKey, string partnerLicenseKey, string localeCode, bool isUltraSafe, string secretQuestion, string answer) {
            CreateAccountByPartnerLicenseKeyRequest inValue = new CreateAccountByPartnerLicenseKeyRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.firstName = firstName;
            inValue.userName = userName;
            inValue.password = password;
            inValue.email = email;
            inValue.licenseKey = licenseKey;
            inValue.partnerLicenseKey = partnerLicenseKey;
            inValue.localeCode = localeCode;
            inValue.isUltraSafe = isUltraSafe;
            inValue.secretQuestion = secretQuestion;
            inValue.answer = answer;
            return ((AccountManagementServiceSoap)(this)).CreateAccountByPartnerLicenseKeyAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        CreateAccountBySizeResponse AccountManagementServiceSoap.CreateAccountBySize(CreateAccountBySizeRequest1 request) {
            return base.Channel.CreateAccountBySize(request);
        }
        
        public Jalvivik.BackupRestore.AccountManagementService.CreateAccountBySizeResult CreateAccountBySize(AuthHeader AuthHeader, Jalvivik.BackupRestore.AccountManagementService.CreateAccountBySizeRequest request) {
            CreateAccountBySizeRequest1 inValue = new CreateAccountBySizeRequest1();
            inValue.AuthHeader = AuthHeader;
            inValue.request = ((Jalvivik.BackupRestore.AccountManagementService.CreateAccountBySizeRequest)(request));
            CreateAccountBySizeResponse retVal = ((AccountManagementServiceSoap)(this)).CreateAccountBySize(inValue);
            return ((Jalvivik.BackupRestore.AccountManagementService.CreateAccountBySizeResult)(retVal.CreateAccountBySizeResult));
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<CreateAccountBySizeResponse> AccountManagementServiceSoap.CreateAccountBySizeAsync(CreateAccountBySizeRequest1 request) {
            return base.Channel.CreateAccountBySizeAsync(request);
        }
        
        public System.Threading.Tasks.Task<CreateAccountBySizeResponse> CreateAccountBySizeAsync(AuthHeader AuthHeader, Jalvivik.BackupRestore.AccountManagementService.CreateAccountBySizeRequest request) {
            CreateAccountBySizeRequest1 inValue = new CreateAccountBySizeRequest1();
            inValue.AuthHeader = AuthHeader;
            inValue.request = ((Jalvivik.BackupRestore.AccountManagementService.CreateAccountBySizeRequest)(request));
            return ((AccountManagementServiceSoap)(this)).CreateAccountBySizeAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetMonitorEventsResponse AccountManagementServiceSoap.GetMonitorEvents(GetMonitorEventsRequest request) {
            return base.Channel.GetMonitorEvents(request);
        }
        
        public Jalvivik.BackupRestore.AccountManagementService.GetMonitorEventsResult GetMonitorEvents(AuthHeader AuthHeader, string[] monitoredUsernames, EventFilter filter) {
            GetMonitorEventsRequest inValue = new GetMonitorEventsRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.monitoredUsernames = monitoredUsernames;
            inValue.filter = filter;
            GetMonitorEventsResponse retVal = ((AccountManagementServiceSoap)(this)).GetMonitorEvents(inValue);
            return retVal.GetMonitorEventsResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<GetMonitorEventsResponse> AccountManagementServiceSoap.GetMonitorEventsAsync(GetMonitorEventsRequest request) {
            return base.Channel.GetMonitorEventsAsync(request);
        }
        
        public System.Threading.Tasks.Task<GetMonitorEventsResponse> GetMonitorEventsAsync(AuthHeader AuthHeader, string[] monitoredUsernames, EventFilter filter) {
            GetMonitorEventsRequest inValue = new GetMonitorEventsRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.monitoredUsernames = monitoredUsernames;
            inValue.filter = filter;
            return ((AccountManagementServiceSoap)(this)).GetMonitorEventsAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetHistoryEventsResponse AccountManagementServiceSoap.GetHistoryEvents(GetHistoryEventsRequest request) {
            return base.Channel.GetHistoryEvents(request);
        }
        
        public Jalvivik.BackupRestore.AccountManagementService.GetHistoryEventsResult GetHistoryEvents(AuthHeader AuthHeader, string[] monitoredUsernames, EventFilter filter) {
            GetHistoryEventsRequest inValue = new GetHistoryEventsRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.monitoredUsernames = monitoredUsernames;
            inValue.filter = filter;
            GetHistoryEventsResponse retVal = ((AccountManagementServiceSoap)(this)).GetHistoryEvents(inValue);
            return retVal.GetHistoryEventsResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<GetHistoryEventsResponse> AccountManagementServiceSoap.GetHistoryEventsAsync(GetHistoryEventsRequest request) {
            return base.Channel.GetHistoryEventsAsync(request);
        }
        
        public System.Threading.Tasks.Task<GetHistoryEventsResponse> GetHistoryEventsAsync(AuthHeader AuthHeader, string[] monitoredUsernames, EventFilter filter) {
            GetHistoryEventsRequest inValue = new GetHistoryEventsRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.monitoredUsernames = monitoredUsernames;
            inValue.filter = filter;
            return ((AccountManagementServiceSoap)(this)).GetHistoryEventsAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetMonitorEventsTotalsResponse AccountManagementServiceSoap.GetMonitorEventsTotals(GetMonitorEventsTotalsRequest request) {
            return base.Channel.GetMonitorEventsTotals(request);
        }
        
        public Jalvivik.BackupRestore.AccountManagementService.GetMonitorEventsTotalsResult GetMonitorEventsTotals(AuthHeader AuthHeader, string[] monitoredUsernames) {
            GetMonitorEventsTotalsRequest inValue = new GetMonitorEventsTotalsRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.monitoredUsernames = monitoredUsernames;
            GetMonitorEventsTotalsResponse retVal = ((AccountManagementServiceSoap)(this)).GetMonitorEventsTotals(inValue);
            return retVal.GetMonitorEventsTotalsResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<GetMonitorEventsTotalsResponse> AccountManagementServiceSoap.GetMonitorEventsTotalsAsync(GetMonitorEventsTotalsRequest request) {
            return base.Channel.GetMonitorEventsTotalsAsync(request);
        }
        
        public System.Threading.Tasks.Task<GetMonitorEventsTotalsResponse> GetMonitorEventsTotalsAsync(AuthHeader AuthHeader, string[] monitoredUsernames) {
            GetMonitorEventsTotalsRequest inValue = new GetMonitorEventsTotalsRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.monitoredUsernames = monitoredUsernames;
            return ((AccountManagementServiceSoap)(this)).GetMonitorEventsTotalsAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetHistoryEventsTotalsResponse AccountManagementServiceSoap.GetHistoryEventsTotals(GetHistoryEventsTotalsRequest request) {
            return base.Channel.GetHistoryEventsTotals(request);
        }
        
        public Jalvivik.BackupRestore.AccountManagementService.GetHistoryEventsTotalsResult GetHistoryEventsTotals(AuthHeader AuthHeader, string[] monitoredUsernames, byte months) {
            GetHistoryEventsTotalsRequest inValue = new GetHistoryEventsTotalsRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.monitoredUsernames = monitoredUsernames;
            inValue.months = months;
            GetHistoryEventsTotalsResponse retVal = ((AccountManagementServiceSoap)(this)).GetHistoryEventsTotals(inValue);
            return retVal.GetHistoryEventsTotalsResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<GetHistoryEventsTotalsResponse> AccountManagementServiceSoap.GetHistoryEventsTotalsAsync(GetHistoryEventsTotalsRequest request) {
            return base.Channel.GetHistoryEventsTotalsAsync(request);
        }
        
        public System.Threading.Tasks.Task<GetHistoryEventsTotalsResponse> GetHistoryEventsTotalsAsync(AuthHeader AuthHeader, string[] monitoredUsernames, byte months) {
            GetHistoryEventsTotalsRequest inValue = new GetHistoryEventsTotalsRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.monitoredUsernames = monitoredUsernames;
            inValue.months = months;
            return ((AccountManagementServiceSoap)(this)).GetHistoryEventsTotalsAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        UpgradeAccountResponse AccountManagementServiceSoap.UpgradeAccount(UpgradeAccountRequest request) {
            return base.Channel.UpgradeAccount(request);
        }
        
        public Jalvivik.BackupRestore.AccountManagementService.MethodResult UpgradeAccount(AuthHeader AuthHeader, string userName, string password, int paymentPlanID) {
            UpgradeAccountRequest inValue = new UpgradeAccountRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.userName = userName;
            inValue.password = password;
            inValue.paymentPlanID = paymentPlanID;
            UpgradeAccountResponse retVal = ((AccountManagementServiceSoap)(this)).UpgradeAccount(inValue);
            return retVal.UpgradeAccountResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<UpgradeAccountResponse> AccountManagementServiceSoap.UpgradeAccountAsync(UpgradeAccountRequest request) {
            return base.Channel.UpgradeAccountAsync(request);
        }
        
        public System.Threading.Tasks.Task<UpgradeAccountResponse> UpgradeAccountAsync(AuthHeader AuthHeader, string userName, string password, int paymentPlanID) {
            UpgradeAccountRequest inValue = new UpgradeAccountRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.userName = userName;
            inValue.password = password;
            inValue.paymentPlanID = paymentPlanID;
            return ((AccountManagementServiceSoap)(this)).UpgradeAccountAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        ChangeAccountLicenseKeyResponse AccountManagementServiceSoap.ChangeAccountLicenseKey(ChangeAccountLicenseKeyRequest1 request) {
            return base.Channel.ChangeAccountLicenseKey(request);
        }
        
        public Jalvivik.BackupRestore.AccountManagementService.ChangeAccountLicenseKeyResult ChangeAccountLicenseKey(AuthHeader AuthHeader, ChangeAccountLicenseKeyRequest request) {
            ChangeAccountLicenseKeyRequest1 inValue = new ChangeAccountLicenseKeyRequest1();
            inValue.AuthHeader = AuthHeader;
            inValue.request = request;
            ChangeAccountLicenseKeyResponse retVal = ((AccountManagementServiceSoap)(this)).ChangeAccountLicenseKey(inValue);
            return retVal.ChangeAccountLicenseKeyResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<ChangeAccountLicenseKeyResponse> AccountManagementServiceSoap.ChangeAccountLicenseKeyAsync(ChangeAccountLicenseKeyRequest1 request) {
            return base.Channel.ChangeAccountLicenseKeyAsync(request);
        }
        
        public System.Threading.Tasks.Task<ChangeAccountLicenseKeyResponse> ChangeAccountLicenseKeyAsync(AuthHeader AuthHeader, ChangeAccountLicenseKeyRequest request) {
            ChangeAccountLicenseKeyRequest1 inValue = new ChangeAccountLicenseKeyRequest1();
            inValue.AuthHeader = AuthHeader;
            inValue.request = request;
            return ((AccountManagementServiceSoap)(this)).ChangeAccountLicenseKeyAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        ChangeAccountSizeResponse AccountManagementServiceSoap.ChangeAccountSize(ChangeAccountSizeRequest1 request) {
            return base.Channel.ChangeAccountSize(request);
        }
        
        public Jalvivik.BackupRestore.AccountManagementService.ChangeAccountSizeResult ChangeAccountSize(AuthHeader AuthHeader, Jalvivik.BackupRestore.AccountManagementService.ChangeAccountSizeRequest request) {
            ChangeAccountSizeRequest1 inValue = new ChangeAccountSizeRequest1();
            inValue.AuthHeader = AuthHeader;
            inValue.request = ((Jalvivik.BackupRestore.AccountManagementService.ChangeAccountSizeRequest)(request));
            ChangeAccountSizeResponse retVal = ((AccountManagementServiceSoap)(this)).ChangeAccountSize(inValue);
            return ((Jalvivik.BackupRestore.AccountManagementService.ChangeAccountSizeResult)(retVal.ChangeAccountSizeResult));
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<ChangeAccountSizeResponse> AccountManagementServiceSoap.ChangeAccountSizeAsync(ChangeAccountSizeRequest1 request) {
            return base.Channel.ChangeAccountSizeAsync(request);
        }
        
        public System.Threading.Tasks.Task<ChangeAccountSizeResponse> ChangeAccountSizeAsync(AuthHeader AuthHeader, Jalvivik.BackupRestore.AccountManagementService.ChangeAccountSizeRequest request) {
            ChangeAccountSizeRequest1 inValue = new ChangeAccountSizeRequest1();
            inValue.AuthHeader = AuthHeader;
            inValue.request = ((Jalvivik.BackupRestore.AccountManagementService.ChangeAccountSizeRequest)(request));
            return ((AccountManagementServiceSoap)(this)).ChangeAccountSizeAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        ChangeAccountEmailResponse AccountManagementServiceSoap.ChangeAccountEmail(ChangeAccountEmailRequest request) {
            return base.Channel.ChangeAccountEmail(request);
        }
        
        public Jalvivik.BackupRestore.AccountManagementService.MethodResult ChangeAccountEmail(AuthHeader AuthHeader, string userName, string password, string email) {
            ChangeAccountEmailRequest inValue = new ChangeAccountEmailRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.userName = userName;
            inValue.password = password;
            inValue.email = email;
            ChangeAccountEmailResponse retVal = ((AccountManagementServiceSoap)(this)).ChangeAccountEmail(inValue);
            return retVal.ChangeAccountEmailResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<ChangeAccountEmailResponse> AccountManagementServiceSoap.ChangeAccountEmailAsync(ChangeAccountEmailRequest request) {
            return base.Channel.ChangeAccountEmailAsync(request);
        }
        
        public System.Threading.Tasks.Task<ChangeAccountEmailResponse> ChangeAccountEmailAsync(AuthHeader AuthHeader, string userName, string password, string email) {
            ChangeAccountEmailRequest inValue = new ChangeAccountEmailRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.userName = userName;
            inValue.password = password;
            inValue.email = email;
            return ((AccountManagementServiceSoap)(this)).ChangeAccountEmailAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        ChangeBackupAccountEmailResponse AccountManagementServiceSoap.ChangeBackupAccountEmail(ChangeBackupAccountEmailRequest1 request) {
            return base.Channel.ChangeBackupAccountEmail(request);
        }
        
        public Jalvivik.BackupRestore.AccountManagementService.ChangeBackupAccountEmailResult ChangeBackupAccountEmail(AuthHeader AuthHeader, ChangeBackupAccountEmailRequest request) {
            ChangeBackupAccountEmailRequest1 inValue = new ChangeBackupAccountEmailRequest1();
            inValue.AuthHeader = AuthHeader;
            inValue.request = request;
            ChangeBackupAccountEmailResponse retVal = ((AccountManagementServiceSoap)(this)).ChangeBackupAccountEmail(inValue);
            return retVal.ChangeBackupAccountEmailResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<ChangeBackupAccountEmailResponse> AccountManagementServiceSoap.ChangeBackupAccountEmailAsync(ChangeBackupAccountEmailRequest1 request) {
            return base.Channel.ChangeBackupAccountEmailAsync(request);
        }
        
        public System.Threading.Tasks.Task<ChangeBackupAccountEmailResponse> ChangeBackupAccountEmailAsync(AuthHeader AuthHeader, ChangeBackupAccountEmailRequest request) {
            ChangeBackupAccountEmailRequest1 inValue = new ChangeBackupAccountEmailRequest1();
            inValue.AuthHeader = AuthHeader;
            inValue.request = request;
            return ((AccountManagementServiceSoap)(this)).ChangeBackupAccountEmailAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AuthenticateResponse AccountManagementServiceSoap.Authenticate(AuthenticateRequest request) {
            return base.Channel.Authenticate(request);
        }
        
        public Jalvivik.BackupRestore.AccountManagementService.MethodResult Authenticate(AuthHeader AuthHeader, string userName, string password, out UserAccountStatus accountStatus, out string backupServerName) {
            AuthenticateRequest inValue = new AuthenticateRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.userName = userName;
            inValue.password = password;
            AuthenticateResponse retVal = ((AccountManagementServiceSoap)(this)).Authenticate(inValue);
            accountStatus = retVal.accountStatus;
            backupServerName = retVal.backupServerName;
            return retVal.AuthenticateResult;
        }
        
        public System.Threading.Tasks.Task<AuthenticateResponse> AuthenticateAsync(AuthenticateRequest request) {
            return base.Channel.AuthenticateAsync(request);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetAuthenticationTokenResponse AccountManagementServiceSoap.GetAuthenticationToken(GetAuthenticationTokenRequest1 request) {
            return base.Channel.GetAuthenticationToken(request);
        }
        
        public Jalvivik.BackupRestore.AccountManagementService.GetAuthenticationTokenResult GetAuthenticationToken(AuthHeader AuthHeader, GetAuthenticationTokenRequest request) {
            GetAuthenticationTokenRequest1 inValue = new GetAuthenticationTokenRequest1();
            inValue.AuthHeader = AuthHeader;
            inValue.request = request;
            GetAuthenticationTokenResponse retVal = ((AccountManagementServiceSoap)(this)).GetAuthenticationToken(inValue);
            return retVal.GetAuthenticationTokenResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<GetAuthenticationTokenResponse> AccountManagementServiceSoap.GetAuthenticationTokenAsync(GetAuthenticationTokenRequest1 request) {
            return base.Channel.GetAuthenticationTokenAsync(request);
        }
        
        public System.Threading.Tasks.Task<GetAuthenticationTokenResponse> GetAuthenticationTokenAsync(AuthHeader AuthHeader, GetAuthenticationTokenRequest request) {
            GetAuthenticationTokenRequest1 inValue = new GetAuthenticationTokenRequest1();
            inValue.AuthHeader = AuthHeader;
            inValue.request = request;
            return ((AccountManagementServiceSoap)(this)).GetAuthenticationTokenAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        ChangeAccountPasswordResponse AccountManagementServiceSoap.ChangeAccountPassword(ChangeAccountPasswordRequest request) {
            return base.Channel.ChangeAccountPassword(request);
        }
        
        public Jalvivik.BackupRestore.AccountManagementService.MethodResult ChangeAccountPassword(AuthHeader AuthHeader, string userName, string password, string newPassword) {
            ChangeAccountPasswordRequest inValue = new ChangeAccountPasswordRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.userName = userName;
            inValue.password = password;
            inValue.newPassword = newPassword;
            ChangeAccountPasswordResponse retVal = ((AccountManagementServiceSoap)(this)).ChangeAccountPassword(inValue);
            return retVal.ChangeAccountPasswordResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<ChangeAccountPasswordResponse> AccountManagementServiceSoap.ChangeAccountPasswordAsync(ChangeAccountPasswordRequest request) {
            return base.Channel.ChangeAccountPasswordAsync(request);
        }
        
        public System.Threading.Tasks.Task<ChangeAccountPasswordResponse> ChangeAccountPasswordAsync(AuthHeader AuthHeader, string userName, string password, string newPassword) {
            ChangeAccountPasswordRequest inValue = new ChangeAccountPasswordRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.userName = userName;
            inValue.password = password;
            inValue.newPassword = newPassword;
            return ((AccountManagementServiceSoap)(this)).ChangeAccountPasswordAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        ChangeBackupAccountPasswordResponse AccountManagementServiceSoap.ChangeBackupAccountPassword(ChangeBackupAccountPasswordRequest1 request) {
            return base.Channel.ChangeBackupAccountPassword(request);
        }
        
        public Jalvivik.BackupRestore.AccountManagementService.ChangeBackupAccountPasswordResult ChangeBackupAccountPassword(AuthHeader AuthHeader, Jalvivik.BackupRestore.AccountManagementService.ChangeBackupAccountPasswordRequest request) {
            ChangeBackupAccountPasswordRequest1 inValue = new ChangeBackupAccountPasswordRequest1();
            inValue.AuthHeader = AuthHeader;
            inValue.request = ((Jalvivik.BackupRestore.AccountManagementService.ChangeBackupAccountPasswordRequest)(request));
            ChangeBackupAccountPasswordResponse retVal = ((AccountManagementServiceSoap)(this)).ChangeBackupAccountPassword(inValue);
            return ((Jalvivik.BackupRestore.AccountManagementService.ChangeBackupAccountPasswordResult)(retVal.ChangeBackupAccountPasswordResult));
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<ChangeBackupAccountPasswordResponse> AccountManagementServiceSoap.ChangeBackupAccountPasswordAsync(ChangeBackupAccountPasswordRequest1 request) {
            return base.Channel.ChangeBackupAccountPasswordAsync(request);
        }
        
        public System.Threading.Tasks.Task<ChangeBackupAccountPasswordResponse> ChangeBackupAccountPasswordAsync(AuthHeader AuthHeader, Jalvivik.BackupRestore.AccountManagementService.ChangeBackupAccountPasswordRequest request) {
            ChangeBackupAccountPasswordRequest1 inValue = new ChangeBackupAccountPasswordRequest1();
            inValue.AuthHeader = AuthHeader;
            inValue.request = ((Jalvivik.BackupRestore.AccountManagementService.ChangeBackupAccountPasswordRequest)(request));
            return ((AccountManagementServiceSoap)(this)).ChangeBackupAccountPasswordAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetAuthorizationTokenResponse AccountManagementServiceSoap.GetAuthorizationToken(GetAuthorizationTokenRequest1 request) {
            return base.Channel.GetAuthorizationToken(request);
        }
        
        public Jalvivik.BackupRestore.AccountManagementService.GetAuthorizationTokenResult GetAuthorizationToken(AuthHeader AuthHeader, GetAuthorizationTokenRequest request) {
            GetAuthorizationTokenRequest1 inValue = new GetAuthorizationTokenRequest1();
            inValue.AuthHeader = AuthHeader;
            inValue.request = request;
            GetAuthorizationTokenResponse retVal = ((AccountManagementServiceSoap)(this)).GetAuthorizationToken(inValue);
            return retVal.GetAuthorizationTokenResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<GetAuthorizationTokenResponse> AccountManagementServiceSoap.GetAuthorizationTokenAsync(GetAuthorizationTokenRequest1 request) {
            return base.Channel.GetAuthorizationTokenAsync(request);
        }
        
        public System.Threading.Tasks.Task<GetAuthorizationTokenResponse> GetAuthorizationTokenAsync(AuthHeader AuthHeader, GetAuthorizationTokenRequest request) {
            GetAuthorizationTokenRequest1 inValue = new GetAuthorizationTokenRequest1();
            inValue.AuthHeader = AuthHeader;
            inValue.request = request;
            return ((AccountManagementServiceSoap)(this)).GetAuthorizationTokenAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetAuthorizationTokenByEntityResponse AccountManagementServiceSoap.GetAuthorizationTokenByEntity(GetAuthorizationTokenByEntityRequest1 request) {
            return base.Channel.GetAuthorizationTokenByEntity(request);
        }
        
        public Jalvivik.BackupRestore.AccountManagementService.GetAuthorizationTokenResult GetAuthorizationTokenByEntity(AuthHeader AuthHeader, GetAuthorizationTokenByEntityRequest request) {
            GetAuthorizationTokenByEntityRequest1 inValue = new GetAuthorizationTokenByEntityRequest1();
            inValue.AuthHeader = AuthHeader;
            inValue.request = request;
            GetAuthorizationTokenByEntityResponse retVal = ((AccountManagementServiceSoap)(this)).GetAuthorizationTokenByEntity(inValue);
            return retVal.GetAuthorizationTokenByEntityResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<GetAuthorizationTokenByEntityResponse> AccountManagementServiceSoap.GetAuthorizationTokenByEntityAsync(GetAuthorizationTokenByEntityRequest1 request) {
            return base.Channel.GetAuthorizationTokenByEntityAsync(request);
        }
        
        public System.Threading.Tasks.Task<GetAuthorizationTokenByEntityResponse> GetAuthorizationTokenByEntityAsync(AuthHeader AuthHeader, GetAuthorizationTokenByEntityRequest request) {
            GetAuthorizationTokenByEntityRequest1 inValue = new GetAuthorizationTokenByEntityRequest1();
            inValue.AuthHeader = AuthHeader;
            inValue.request = request;
            return ((AccountManagementServiceSoap)(this)).GetAuthorizationTokenByEntityAsync(inValue);
        }
    }
}
