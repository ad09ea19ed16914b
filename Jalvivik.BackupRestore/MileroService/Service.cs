using Jalvivik.BackupRestore.AccountManagementService;
using Jalvivik.BackupRestore.BackupRestoreService;
using Jalvivik.Common;
using SOS.SDK.Classes;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Threading.Tasks;

namespace MileroService
{
    #region Service_State
    [ComImport]
    [Guid("EE1BC390-FE23-4513-AB82-6926E8757596")]
    [TypeIdentifier]
    public interface IMileroService1
    {
        [DispId(13)]
        sbyte IsBackupNeeded
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(13)]
            get;
        }

        [DispId(35)]
        uint SystemProperty
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(35)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall), DispId(35)]
            [param: In]
            set;
        }

        [IndexerName("BackupSimpleFlags")]
        [DispId(49)]
        Backup_Simple this[[In][MarshalAs(UnmanagedType.BStr)] string PathName, [In] Backup_Simple CheckFlags]
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(49)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall), DispId(49)]
            [param: In]
            set;
        }
    }

    [TypeIdentifier("F68F342B-224B-43D5-8F70-28C8ED796D0D", "MileroService.Backup_Simple")]
    public enum Backup_Simple
    {
        Backup_Simple_None,
        Backup_Simple_Checked = 1,
        Backup_Simple_Enabled = 2,
        Backup_Simple_Grayed = 4,
        Backup_Simple_Type_Checked = 0x100,
        Backup_Simple_Type_Enabled = 0x200,
        Backup_Simple_Type_Visible = 0x400,
        Backup_Simple_Priority_Checked = 0x10000,
        Backup_Simple_Priority_Enabled = 0x20000,
        Backup_Simple_Priority_Visible = 0x40000,
        Backup_Simple_External_Drive_Already_Backed_Up = 0x80000,
    }

    [TypeIdentifier("F68F342B-224B-43D5-8F70-28C8ED796D0D", "MileroService.Backup_State")]
    public enum Backup_State
    {
        Backup_State_Undefined,
        Backup_State_Registration = 10,
        Backup_State_Stopped = 20,
        Backup_State_Startup = 25,
        Backup_State_Sleeping = 30,
        Backup_State_Starting = 40,
        Backup_State_Awaiting_Connection = 50,
        Backup_State_Awaiting_Server = 60,
        Backup_State_Scanning = 70,
        Backup_State_Transfering = 80,
        Backup_State_Finishing = 90,
    }

    [TypeIdentifier("F68F342B-224B-43D5-8F70-28C8ED796D0D", "MileroService.Service_State")]
    public enum Service_State
    {
        Service_State_Undefined,
        Service_State_Normal_First = 1,
        Service_State_Registration = 2,
        Service_State_Initial_Backup = 3,
        Service_State_Restoring = 4,
        Service_State_Backup_Pending = 5,
        Service_State_Backing_Up = 6,
        Service_State_Scanning = 7,
        Service_State_Idle = 8,
        Service_State_Normal_Last = 9,
        Service_State_Alert_First = 10,
        Service_State_Alert_No_Service = 11,
        Service_State_Alert_Disabled = 12,
        Service_State_Alert_Paused = 13,
        Service_State_Alert_Retry = 14,
        Service_State_Alert_Bad_Config = 15,
        Service_State_Alert_Account_Disabled = 16,
        Service_State_Alert_Over_Quota = 17,
        Service_State_Alert_No_Internet = 18,
        Service_State_Alert_No_Server = 19,
        Service_State_Alert_Backup_Failed = 20,
        Service_State_Alert_Subscription_Expired = 21,
        Service_State_Alert_Backup_Overdue = 22,
        Service_State_Alert_Operations_Msg = 23,
        Service_State_Alert_Upgrade_Available = 24,
        Service_State_Alert_Recover_Mode = 25,
        Service_State_Alert_MissingVolumes = 26,
        Service_State_Alert_MissingFiles = 27,
        Service_State_Alert_Restore_Paused = 28,
        Service_State_Alert_Account_Over_Quota = 29,
        Service_State_Alert_MissingNetworkDrive = 30,
        Service_State_Alert_Disabled_By_Plan_Change = 31,
        Service_State_Alert_Payment_Failed = 32,
        Service_State_Alert_Last = 33,
        Service_State_Last = 34,
    }
    #endregion
}
namespace Jalvivik.BackupRestore.AccountManagementService {
    using System.Xml.Serialization;

    #region AccountManagementService
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.9032.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="sosonlinebackup.com")]
    public enum AccountType {
        
        BackupAccount,
        
        ApplicationUser,
        
        SoapUser,
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.9032.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="sosonlinebackup.com")]
    public enum CancelReason {
        
        Other,
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.9032.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="sosonlinebackup.com")]
    public enum EventIndicator {
        
        Ok,
        
        Warning,
        
        Error,
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.9032.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="sosonlinebackup.com")]
    public enum EventBackupType {
        
        Online,
        
        ImageStream,
        
        Exchange,
        
        LiveProtect,
        
        MSSQL,
        
        ShadowProtectBackup,
        
        GeneralNotification,
        
        ApplianceHyperVBackup,
        
        ApplianceVmWareBackup,
        
        ApplianceFileFolderBackup,
        
        ApplianceExchangeBackup,
        
        ApplianceSQLBackup,
        
        ApplianceDRBackup,
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.9032.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="sosonlinebackup.com")]
    public enum GetPaymentPlansResultEnum {
        
        Success,
        
        InvalidInputParameters,
        
        InvalidSoapCredentials,
        
        UnexpectedError,
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.9032.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="sosonlinebackup.com")]
    public enum GetAllAccountsResultEnum {
        
        Success,
        
        InvalidSoapCredentials,
        
        InvalidInputParameters,
        
        UnexpectedError,
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="sosonlinebackup.com", ConfigurationName="AccountManagementService.AccountManagementServiceSoap")]
    public interface AccountManagementServiceSoap {
        
        // CODEGEN: Generating message contract since element name request from namespace sosonlinebackup.com is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="sosonlinebackup.com/CancelAccount", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(Jalvivik.BackupRestore.BackupRestoreService.SecureRequest))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(Jalvivik.BackupRestore.BackupRestoreService.MethodResultContract))]
        Jalvivik.BackupRestore.AccountManagementService.CancelAccountResponse CancelAccount(Jalvivik.BackupRestore.AccountManagementService.CancelAccountRequest request);
        
        // CODEGEN: Generating message contract since element name request from namespace sosonlinebackup.com is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="sosonlinebackup.com/CancelAccount", ReplyAction="*")]
        System.Threading.Tasks.Task<Jalvivik.BackupRestore.AccountManagementService.CancelAccountResponse> CancelAccountAsync(Jalvivik.BackupRestore.AccountManagementService.CancelAccountRequest request);

        // CODEGEN: Generating message contract since element name request from namespace sosonlinebackup.com is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="sosonlinebackup.com/SuspendAccount", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(Jalvivik.BackupRestore.BackupRestoreService.SecureRequest))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(Jalvivik.BackupRestore.BackupRestoreService.MethodResultContract))]
        Jalvivik.BackupRestore.AccountManagementService.SuspendAccountResponse SuspendAccount(Jalvivik.BackupRestore.AccountManagementService.SuspendAccountRequest1 request);
        
        // CODEGEN: Generating message contract since element name request from namespace sosonlinebackup.com is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="sosonlinebackup.com/SuspendAccount", ReplyAction="*")]
        System.Threading.Tasks.Task<Jalvivik.BackupRestore.AccountManagementService.SuspendAccountResponse> SuspendAccountAsync(Jalvivik.BackupRestore.AccountManagementService.SuspendAccountRequest1 request);
        
        // CODEGEN: Generating message contract since element name request from namespace sosonlinebackup.com is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="sosonlinebackup.com/UnsuspendAccount", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(Jalvivik.BackupRestore.BackupRestoreService.SecureRequest))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(Jalvivik.BackupRestore.BackupRestoreService.MethodResultContract))]
        Jalvivik.BackupRestore.AccountManagementService.UnsuspendAccountResponse UnsuspendAccount(Jalvivik.BackupRestore.AccountManagementService.UnsuspendAccountRequest request);
        
        // CODEGEN: Generating message contract since element name request from namespace sosonlinebackup.com is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="sosonlinebackup.com/UnsuspendAccount", ReplyAction="*")]
        System.Threading.Tasks.Task<Jalvivik.BackupRestore.AccountManagementService.UnsuspendAccountResponse> UnsuspendAccountAsync(Jalvivik.BackupRestore.AccountManagementService.UnsuspendAccountRequest request);
        
        // CODEGEN: Generating message contract since element name request from namespace sosonlinebackup.com is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="sosonlinebackup.com/IsAccountExist", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(Jalvivik.BackupRestore.BackupRestoreService.SecureRequest))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(Jalvivik.BackupRestore.BackupRestoreService.MethodResultContract))]
        Jalvivik.BackupRestore.AccountManagementService.IsAccountExistResponse IsAccountExist(Jalvivik.BackupRestore.AccountManagementService.IsAccountExistRequest request);
        
        // CODEGEN: Generating message contract since element name request from namespace sosonlinebackup.com is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="sosonlinebackup.com/IsAccountExist", ReplyAction="*")]
        System.Threading.Tasks.Task<Jalvivik.BackupRestore.AccountManagementService.IsAccountExistResponse> IsAccountExistAsync(Jalvivik.BackupRestore.AccountManagementService.IsAccountExistRequest request);
        
        // CODEGEN: Generating message contract since element name request from namespace sosonlinebackup.com is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="sosonlinebackup.com/GetAccountInfo", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(Jalvivik.BackupRestore.BackupRestoreService.SecureRequest))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(Jalvivik.BackupRestore.BackupRestoreService.MethodResultContract))]
        Jalvivik.BackupRestore.AccountManagementService.GetAccountInfoResponse GetAccountInfo(Jalvivik.BackupRestore.AccountManagementService.GetAccountInfoRequest request);
        
        // CODEGEN: Generating message contract since element name request from namespace sosonlinebackup.com is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="sosonlinebackup.com/GetAccountInfo", ReplyAction="*")]
        System.Threading.Tasks.Task<Jalvivik.BackupRestore.AccountManagementService.GetAccountInfoResponse> GetAccountInfoAsync(Jalvivik.BackupRestore.AccountManagementService.GetAccountInfoRequest request);

        // CODEGEN: Generating message contract since element name request from namespace sosonlinebackup.com is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="sosonlinebackup.com/GetPaymentPlansForAccountUpgrade", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(Jalvivik.BackupRestore.BackupRestoreService.SecureRequest))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(Jalvivik.BackupRestore.BackupRestoreService.MethodResultContract))]
        Jalvivik.BackupRestore.AccountManagementService.GetPaymentPlansForAccountUpgradeResponse GetPaymentPlansForAccountUpgrade(Jalvivik.BackupRestore.AccountManagementService.GetPaymentPlansForAccountUpgradeRequest request);

        // CODEGEN: Generating message contract since element name request from namespace sosonlinebackup.com is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="sosonlinebackup.com/GetPaymentPlansForAccountUpgrade", ReplyAction="*")]
        System.Threading.Tasks.Task<Jalvivik.BackupRestore.AccountManagementService.GetPaymentPlansForAccountUpgradeResponse> GetPaymentPlansForAccountUpgradeAsync(Jalvivik.BackupRestore.AccountManagementService.GetPaymentPlansForAccountUpgradeRequest request);
        
        // CODEGEN: Generating message contract since element name request from namespace sosonlinebackup.com is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="sosonlinebackup.com/GetAccountPayments", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(Jalvivik.BackupRestore.BackupRestoreService.SecureRequest))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(Jalvivik.BackupRestore.BackupRestoreService.MethodResultContract))]
        Jalvivik.BackupRestore.AccountManagementService.GetAccountPaymentsResponse GetAccountPayments(Jalvivik.BackupRestore.AccountManagementService.GetAccountPaymentsRequest request);
        
        // CODEGEN: Generating message contract since element name request from namespace sosonlinebackup.com is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="sosonlinebackup.com/GetAccountPayments", ReplyAction="*")]
        System.Threading.Tasks.Task<Jalvivik.BackupRestore.AccountManagementService.GetAccountPaymentsResponse> GetAccountPaymentsAsync(Jalvivik.BackupRestore.AccountManagementService.GetAccountPaymentsRequest request);
        
        // CODEGEN: Generating message contract since element name request from namespace sosonlinebackup.com is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="sosonlinebackup.com/GetAccountUsedSpace", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(Jalvivik.BackupRestore.BackupRestoreService.SecureRequest))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(Jalvivik.BackupRestore.BackupRestoreService.MethodResultContract))]
        Jalvivik.BackupRestore.AccountManagementService.GetAccountUsedSpaceResponse GetAccountUsedSpace(Jalvivik.BackupRestore.AccountManagementService.GetAccountUsedSpaceRequest request);
        
        // CODEGEN: Generating message contract since element name request from namespace sosonlinebackup.com is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="sosonlinebackup.com/GetAccountUsedSpace", ReplyAction="*")]
        System.Threading.Tasks.Task<Jalvivik.BackupRestore.AccountManagementService.GetAccountUsedSpaceResponse> GetAccountUsedSpaceAsync(Jalvivik.BackupRestore.AccountManagementService.GetAccountUsedSpaceRequest request);

        // CODEGEN: Generating message contract since element name request from namespace sosonlinebackup.com is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="sosonlinebackup.com/GetAccountUsedSpaceBySystem", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(Jalvivik.BackupRestore.BackupRestoreService.SecureRequest))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(Jalvivik.BackupRestore.BackupRestoreService.MethodResultContract))]
        Jalvivik.BackupRestore.AccountManagementService.GetAccountUsedSpaceBySystemResponse GetAccountUsedSpaceBySystem(Jalvivik.BackupRestore.AccountManagementService.GetAccountUsedSpaceBySystemRequest1 request);

        // CODEGEN: Generating message contract since element name request from namespace sosonlinebackup.com is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="sosonlinebackup.com/GetAccountUsedSpaceBySystem", ReplyAction="*")]
        System.Threading.Tasks.Task<Jalvivik.BackupRestore.AccountManagementService.GetAccountUsedSpaceBySystemResponse> GetAccountUsedSpaceBySystemAsync(Jalvivik.BackupRestore.AccountManagementService.GetAccountUsedSpaceBySystemRequest1 request);
        
        // CODEGEN: Generating message contract since element name request from namespace sosonlinebackup.com is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="sosonlinebackup.com/GetPaymentPlans", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(Jalvivik.BackupRestore.BackupRestoreService.SecureRequest))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(Jalvivik.BackupRestore.BackupRestoreService.MethodResultContract))]
        Jalvivik.BackupRestore.AccountManagementService.GetPaymentPlansResponse GetPaymentPlans(Jalvivik.BackupRestore.AccountManagementService.GetPaymentPlansRequest1 request);

        // CODEGEN: Generating message contract since element name request from namespace sosonlinebackup.com is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="sosonlinebackup.com/GetPaymentPlans", ReplyAction="*")]
        System.Threading.Tasks.Task<Jalvivik.BackupRestore.AccountManagementService.GetPaymentPlansResponse> GetPaymentPlansAsync(Jalvivik.BackupRestore.AccountManagementService.GetPaymentPlansRequest1 request);

        // CODEGEN: Generating message contract since element name request from namespace sosonlinebackup.com is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="sosonlinebackup.com/GetAllAccounts", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(Jalvivik.BackupRestore.BackupRestoreService.SecureRequest))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(Jalvivik.BackupRestore.BackupRestoreService.MethodResultContract))]
        Jalvivik.BackupRestore.AccountManagementService.GetAllAccountsResponse GetAllAccounts(Jalvivik.BackupRestore.AccountManagementService.GetAllAccountsRequest1 request);

        // CODEGEN: Generating message contract since element name request from namespace sosonlinebackup.com is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="sosonlinebackup.com/GetAllAccounts", ReplyAction="*")]
        System.Threading.Tasks.Task<Jalvivik.BackupRestore.AccountManagementService.GetAllAccountsResponse> GetAllAccountsAsync(Jalvivik.BackupRestore.AccountManagementService.GetAllAccountsRequest1 request);
        
        // CODEGEN: Generating message contract since element name request from namespace sosonlinebackup.com is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="sosonlinebackup.com/CreateAccount", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(Jalvivik.BackupRestore.BackupRestoreService.SecureRequest))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(Jalvivik.BackupRestore.BackupRestoreService.MethodResultContract))]
        Jalvivik.BackupRestore.AccountManagementService.CreateAccountResponse CreateAccount(Jalvivik.BackupRestore.AccountManagementService.CreateAccountRequest request);
        
        // CODEGEN: Generating message contract since element name request from namespace sosonlinebackup.com is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="sosonlinebackup.com/CreateAccount", ReplyAction="*")]
        System.Threading.Tasks.Task<Jalvivik.BackupRestore.AccountManagementService.CreateAccountResponse> CreateAccountAsync(Jalvivik.BackupRestore.AccountManagementService.CreateAccountRequest request);
        
        // CODEGEN: Generating message contract since element name request from namespace sosonlinebackup.com is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="sosonlinebackup.com/CreateUltraSafeAccount", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(Jalvivik.BackupRestore.BackupRestoreService.SecureRequest))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(Jalvivik.BackupRestore.BackupRestoreService.MethodResultContract))]
        Jalvivik.BackupRestore.AccountManagementService.CreateUltraSafeAccountResponse CreateUltraSafeAccount(Jalvivik.BackupRestore.AccountManagementService.CreateUltraSafeAccountRequest request);
        
        // CODEGEN: Generating message contract since element name request from namespace sosonlinebackup.com is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="sosonlinebackup.com/CreateUltraSafeAccount", ReplyAction="*")]
        System.Threading.Tasks.Task<Jalvivik.BackupRestore.AccountManagementService.CreateUltraSafeAccountResponse> CreateUltraSafeAccountAsync(Jalvivik.BackupRestore.AccountManagementService.CreateUltraSafeAccountRequest request);
        
        // CODEGEN: Generating message contract since element name request from namespace sosonlinebackup.com is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="sosonlinebackup.com/CreateAccountByPartnerLicenseKey", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(Jalvivik.BackupRestore.BackupRestoreService.SecureRequest))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(Jalvivik.BackupRestore.BackupRestoreService.MethodResultContract))]
        Jalvivik.BackupRestore.AccountManagementService.CreateAccountByPartnerLicenseKeyResponse CreateAccountByPartnerLicenseKey(Jalvivik.BackupRestore.AccountManagementService.CreateAccountByPartnerLicenseKeyRequest request);
        
        // CODEGEN: Generating message contract since element name request from namespace sosonlinebackup.com is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="sosonlinebackup.com/CreateAccountByPartnerLicenseKey", ReplyAction="*")]
        System.Threading.Tasks.Task<Jalvivik.BackupRestore.AccountManagementService.CreateAccountByPartnerLicenseKeyResponse> CreateAccountByPartnerLicenseKeyAsync(Jalvivik.BackupRestore.AccountManagementService.CreateAccountByPartnerLicenseKeyRequest request);
        
        // CODEGEN: Generating message contract since element name request from namespace sosonlinebackup.com is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="sosonlinebackup.com/CreateAccountBySize", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(Jalvivik.BackupRestore.BackupRestoreService.SecureRequest))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(Jalvivik.BackupRestore.BackupRestoreService.MethodResultContract))]
        Jalvivik.BackupRestore.AccountManagementService.CreateAccountBySizeResponse CreateAccountBySize(Jalvivik.BackupRestore.AccountManagementService.CreateAccountBySizeRequest1 request);
        
        // CODEGEN: Generating message contract since element name request from namespace sosonlinebackup.com is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="sosonlinebackup.com/CreateAccountBySize", ReplyAction="*")]
        System.Threading.Tasks.Task<Jalvivik.BackupRestore.AccountManagementService.CreateAccountBySizeResponse> CreateAccountBySizeAsync(Jalvivik.BackupRestore.AccountManagementService.CreateAccountBySizeRequest1 request);

        // CODEGEN: Generating message contract since element name request from namespace sosonlinebackup.com is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="sosonlinebackup.com/GetMonitorEvents", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(Jalvivik.BackupRestore.BackupRestoreService.SecureRequest))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(Jalvivik.BackupRestore.BackupRestoreService.MethodResultContract))]
        Jalvivik.BackupRestore.AccountManagementService.GetMonitorEventsResponse GetMonitorEvents(Jalvivik.BackupRestore.AccountManagementService.GetMonitorEventsRequest request);
        
        // CODEGEN: Generating message contract since element name request from namespace sosonlinebackup.com is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="sosonlinebackup.com/GetMonitorEvents", ReplyAction="*")]
        System.Threading.Tasks.Task<Jalvivik.BackupRestore.AccountManagementService.GetMonitorEventsResponse> GetMonitorEventsAsync(Jalvivik.BackupRestore.AccountManagementService.GetMonitorEventsRequest request);

        // CODEGEN: Generating message contract since element name request from namespace sosonlinebackup.com is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="sosonlinebackup.com/GetHistoryEvents", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(Jalvivik.BackupRestore.BackupRestoreService.SecureRequest))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(Jalvivik.BackupRestore.BackupRestoreService.MethodResultContract))]
        Jalvivik.BackupRestore.AccountManagementService.GetHistoryEventsResponse GetHistoryEvents(Jalvivik.BackupRestore.AccountManagementService.GetHistoryEventsRequest request);
        
        // CODEGEN: Generating message contract since element name request from namespace sosonlinebackup.com is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="sosonlinebackup.com/GetHistoryEvents", ReplyAction="*")]
        System.Threading.Tasks.Task<Jalvivik.BackupRestore.AccountManagementService.GetHistoryEventsResponse> GetHistoryEventsAsync(Jalvivik.BackupRestore.AccountManagementService.GetHistoryEventsRequest request);
        
        // CODEGEN: Generating message contract since element name request from namespace sosonlinebackup.com is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="sosonlinebackup.com/GetMonitorEventsTotals", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(Jalvivik.BackupRestore.BackupRestoreService.SecureRequest))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(Jalvivik.BackupRestore.BackupRestoreService.MethodResultContract))]
        Jalvivik.BackupRestore.AccountManagementService.GetMonitorEventsTotalsResponse GetMonitorEventsTotals(Jalvivik.BackupRestore.AccountManagementService.GetMonitorEventsTotalsRequest request);
        
        // CODEGEN: Generating message contract since element name request from namespace sosonlinebackup.com is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="sosonlinebackup.com/GetMonitorEventsTotals", ReplyAction="*")]
        System.Threading.Tasks.Task<Jalvivik.BackupRestore.AccountManagementService.GetMonitorEventsTotalsResponse> GetMonitorEventsTotalsAsync(Jalvivik.BackupRestore.AccountManagementService.GetMonitorEventsTotalsRequest request);
        
        // CODEGEN: Generating message contract since element name request from namespace sosonlinebackup.com is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="sosonlinebackup.com/GetHistoryEventsTotals", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(Jalvivik.BackupRestore.BackupRestoreService.SecureRequest))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(Jalvivik.BackupRestore.BackupRestoreService.MethodResultContract))]
        Jalvivik.BackupRestore.AccountManagementService.GetHistoryEventsTotalsResponse GetHistoryEventsTotals(Jalvivik.BackupRestore.AccountManagementService.GetHistoryEventsTotalsRequest request);
        
        // CODEGEN: Generating message contract since element name request from namespace sosonlinebackup.com is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="sosonlinebackup.com/GetHistoryEventsTotals", ReplyAction="*")]
        System.Threading.Tasks.Task<Jalvivik.BackupRestore.AccountManagementService.GetHistoryEventsTotalsResponse> GetHistoryEventsTotalsAsync(Jalvivik.BackupRestore.AccountManagementService.GetHistoryEventsTotalsRequest request);

        // CODEGEN: Generating message contract since element name request from namespace sosonlinebackup.com is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="sosonlinebackup.com/UpgradeAccount", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(Jalvivik.BackupRestore.BackupRestoreService.SecureRequest))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(Jalvivik.BackupRestore.BackupRestoreService.MethodResultContract))]
        Jalvivik.BackupRestore.AccountManagementService.UpgradeAccountResponse UpgradeAccount(Jalvivik.BackupRestore.AccountManagementService.UpgradeAccountRequest request);

        // CODEGEN: Generating message contract since element name request from namespace sosonlinebackup.com is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="sosonlinebackup.com/UpgradeAccount", ReplyAction="*")]
        System.Threading.Tasks.Task<Jalvivik.BackupRestore.AccountManagementService.UpgradeAccountResponse> UpgradeAccountAsync(Jalvivik.BackupRestore.AccountManagementService.UpgradeAccountRequest request);

        // CODEGEN: Generating message contract since element name request from namespace sosonlinebackup.com is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="sosonlinebackup.com/ChangeAccountLicenseKey", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(Jalvivik.BackupRestore.BackupRestoreService.SecureRequest))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(Jalvivik.BackupRestore.BackupRestoreService.MethodResultContract))]
        Jalvivik.BackupRestore.AccountManagementService.ChangeAccountLicenseKeyResponse ChangeAccountLicenseKey(Jalvivik.BackupRestore.AccountManagementService.ChangeAccountLicenseKeyRequest1 request);

        // CODEGEN: Generating message contract since element name request from namespace sosonlinebackup.com is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="sosonlinebackup.com/ChangeAccountLicenseKey", ReplyAction="*")]
        System.Threading.Tasks.Task<Jalvivik.BackupRestore.AccountManagementService.ChangeAccountLicenseKeyResponse> ChangeAccountLicenseKeyAsync(Jalvivik.BackupRestore.AccountManagementService.ChangeAccountLicenseKeyRequest1 request);

        // CODEGEN: Generating message contract since element name request from namespace sosonlinebackup.com is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="sosonlinebackup.com/ChangeAccountSize", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(Jalvivik.BackupRestore.BackupRestoreService.SecureRequest))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(Jalvivik.BackupRestore.BackupRestoreService.MethodResultContract))]
        Jalvivik.BackupRestore.AccountManagementService.ChangeAccountSizeResponse ChangeAccountSize(Jalvivik.BackupRestore.AccountManagementService.ChangeAccountSizeRequest1 request);

        // CODEGEN: Generating message contract since element name request from namespace sosonlinebackup.com is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="sosonlinebackup.com/ChangeAccountSize", ReplyAction="*")]
        System.Threading.Tasks.Task<Jalvivik.BackupRestore.AccountManagementService.ChangeAccountSizeResponse> ChangeAccountSizeAsync(Jalvivik.BackupRestore.AccountManagementService.ChangeAccountSizeRequest1 request);
        
        // CODEGEN: Generating message contract since element name request from namespace sosonlinebackup.com is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="sosonlinebackup.com/ChangeAccountEmail", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(Jalvivik.BackupRestore.BackupRestoreService.SecureRequest))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(Jalvivik.BackupRestore.BackupRestoreService.MethodResultContract))]
        Jalvivik.BackupRestore.AccountManagementService.ChangeAccountEmailResponse ChangeAccountEmail(Jalvivik.BackupRestore.AccountManagementService.ChangeAccountEmailRequest request);
        
        // CODEGEN: Generating message contract since element name request from namespace sosonlinebackup.com is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="sosonlinebackup.com/ChangeAccountEmail", ReplyAction="*")]
        System.Threading.Tasks.Task<Jalvivik.BackupRestore.AccountManagementService.ChangeAccountEmailResponse> ChangeAccountEmailAsync(Jalvivik.BackupRestore.AccountManagementService.ChangeAccountEmailRequest request);
        
        // CODEGEN: Generating message contract since element name request from namespace sosonlinebackup.com is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="sosonlinebackup.com/ChangeBackupAccountEmail", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(Jalvivik.BackupRestore.BackupRestoreService.SecureRequest))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(Jalvivik.BackupRestore.BackupRestoreService.MethodResultContract))]
        Jalvivik.BackupRestore.AccountManagementService.ChangeBackupAccountEmailResponse ChangeBackupAccountEmail(Jalvivik.BackupRestore.AccountManagementService.ChangeBackupAccountEmailRequest1 request);
        
        // CODEGEN: Generating message contract since element name request from namespace sosonlinebackup.com is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="sosonlinebackup.com/ChangeBackupAccountEmail", ReplyAction="*")]
        System.Threading.Tasks.Task<Jalvivik.BackupRestore.AccountManagementService.ChangeBackupAccountEmailResponse> ChangeBackupAccountEmailAsync(Jalvivik.BackupRestore.AccountManagementService.ChangeBackupAccountEmailRequest1 request);

        // CODEGEN: Generating message contract since element name request from namespace sosonlinebackup.com is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="sosonlinebackup.com/Authenticate", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(Jalvivik.BackupRestore.BackupRestoreService.SecureRequest))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(Jalvivik.BackupRestore.BackupRestoreService.MethodResultContract))]
        Jalvivik.BackupRestore.AccountManagementService.AuthenticateResponse Authenticate(Jalvivik.BackupRestore.AccountManagementService.AuthenticateRequest request);
        
        // CODEGEN: Generating message contract since element name request from namespace sosonlinebackup.com is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="sosonlinebackup.com/Authenticate", ReplyAction="*")]
        System.Threading.Tasks.Task<Jalvivik.BackupRestore.AccountManagementService.AuthenticateResponse> AuthenticateAsync(Jalvivik.BackupRestore.AccountManagementService.AuthenticateRequest request);

        // CODEGEN: Generating message contract since element name request from namespace sosonlinebackup.com is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="sosonlinebackup.com/GetAuthenticationToken", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(Jalvivik.BackupRestore.BackupRestoreService.SecureRequest))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(Jalvivik.BackupRestore.BackupRestoreService.MethodResultContract))]
        Jalvivik.BackupRestore.AccountManagementService.GetAuthenticationTokenResponse GetAuthenticationToken(Jalvivik.BackupRestore.AccountManagementService.GetAuthenticationTokenRequest1 request);

        // CODEGEN: Generating message contract since element name request from namespace sosonlinebackup.com is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="sosonlinebackup.com/GetAuthenticationToken", ReplyAction="*")]
        System.Threading.Tasks.Task<Jalvivik.BackupRestore.AccountManagementService.GetAuthenticationTokenResponse> GetAuthenticationTokenAsync(Jalvivik.BackupRestore.AccountManagementService.GetAuthenticationTokenRequest1 request);
        
        // CODEGEN: Generating message contract since element name request from namespace sosonlinebackup.com is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="sosonlinebackup.com/ChangeAccountPassword", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(Jalvivik.BackupRestore.BackupRestoreService.SecureRequest))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(Jalvivik.BackupRestore.BackupRestoreService.MethodResultContract))]
        Jalvivik.BackupRestore.AccountManagementService.ChangeAccountPasswordResponse ChangeAccountPassword(Jalvivik.BackupRestore.AccountManagementService.ChangeAccountPasswordRequest request);
        
        // CODEGEN: Generating message contract since element name request from namespace sosonlinebackup.com is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="sosonlinebackup.com/ChangeAccountPassword", ReplyAction="*")]
        System.Threading.Tasks.Task<Jalvivik.BackupRestore.AccountManagementService.ChangeAccountPasswordResponse> ChangeAccountPasswordAsync(Jalvivik.BackupRestore.AccountManagementService.ChangeAccountPasswordRequest request);

        // CODEGEN: Generating message contract since element name request from namespace sosonlinebackup.com is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="sosonlinebackup.com/ChangeBackupAccountPassword", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(Jalvivik.BackupRestore.BackupRestoreService.SecureRequest))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(Jalvivik.BackupRestore.BackupRestoreService.MethodResultContract))]
        Jalvivik.BackupRestore.AccountManagementService.ChangeBackupAccountPasswordResponse ChangeBackupAccountPassword(Jalvivik.BackupRestore.AccountManagementService.ChangeBackupAccountPasswordRequest1 request);

        // CODEGEN: Generating message contract since element name request from namespace sosonlinebackup.com is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="sosonlinebackup.com/ChangeBackupAccountPassword", ReplyAction="*")]
        System.Threading.Tasks.Task<Jalvivik.BackupRestore.AccountManagementService.ChangeBackupAccountPasswordResponse> ChangeBackupAccountPasswordAsync(Jalvivik.BackupRestore.AccountManagementService.ChangeBackupAccountPasswordRequest1 request);

        // CODEGEN: Generating message contract since element name request from namespace sosonlinebackup.com is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="sosonlinebackup.com/GetAuthorizationToken", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(Jalvivik.BackupRestore.BackupRestoreService.SecureRequest))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(Jalvivik.BackupRestore.BackupRestoreService.MethodResultContract))]
        Jalvivik.BackupRestore.AccountManagementService.GetAuthorizationTokenResponse GetAuthorizationToken(Jalvivik.BackupRestore.AccountManagementService.GetAuthorizationTokenRequest1 request);

        // CODEGEN: Generating message contract since element name request from namespace sosonlinebackup.com is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="sosonlinebackup.com/GetAuthorizationToken", ReplyAction="*")]
        System.Threading.Tasks.Task<Jalvivik.BackupRestore.AccountManagementService.GetAuthorizationTokenResponse> GetAuthorizationTokenAsync(Jalvivik.BackupRestore.AccountManagementService.GetAuthorizationTokenRequest1 request);
        
        // CODEGEN: Generating message contract since element name request from namespace sosonlinebackup.com is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="sosonlinebackup.com/GetAuthorizationTokenByEntity", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(Jalvivik.BackupRestore.BackupRestoreService.SecureRequest))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(Jalvivik.BackupRestore.BackupRestoreService.MethodResultContract))]
        Jalvivik.BackupRestore.AccountManagementService.GetAuthorizationTokenByEntityResponse GetAuthorizationTokenByEntity(Jalvivik.BackupRestore.AccountManagementService.GetAuthorizationTokenByEntityRequest1 request);

        // CODEGEN: Generating message contract since element name request from namespace sosonlinebackup.com is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="sosonlinebackup.com/GetAuthorizationTokenByEntity", ReplyAction="*")]
        System.Threading.Tasks.Task<Jalvivik.BackupRestore.AccountManagementService.GetAuthorizationTokenByEntityResponse> GetAuthorizationTokenByEntityAsync(Jalvivik.BackupRestore.AccountManagementService.GetAuthorizationTokenByEntityRequest1 request);
    }
    #endregion
}
