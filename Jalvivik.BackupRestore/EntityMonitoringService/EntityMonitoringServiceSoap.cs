namespace Jalvivik.BackupRestore.EntityMonitoringService {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="sosonlinebackup.com", ConfigurationName="EntityMonitoringService.EntityMonitoringServiceSoap")]
    public interface EntityMonitoringServiceSoap {
        
        // CODEGEN: Generating message contract since element name request from namespace sosonlinebackup.com is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="sosonlinebackup.com/GetHistoryEvents", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        Jalvivik.BackupRestore.EntityMonitoringService.GetHistoryEventsResponse GetHistoryEvents(Jalvivik.BackupRestore.EntityMonitoringService.GetHistoryEventsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="sosonlinebackup.com/GetHistoryEvents", ReplyAction="*")]
        System.Threading.Tasks.Task<Jalvivik.BackupRestore.EntityMonitoringService.GetHistoryEventsResponse> GetHistoryEventsAsync(Jalvivik.BackupRestore.EntityMonitoringService.GetHistoryEventsRequest request);
        
        // CODEGEN: Generating message contract since element name request from namespace sosonlinebackup.com is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="sosonlinebackup.com/GetMonitoringEvents", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        Jalvivik.BackupRestore.EntityMonitoringService.GetMonitoringEventsResponse GetMonitoringEvents(Jalvivik.BackupRestore.EntityMonitoringService.GetMonitoringEventsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="sosonlinebackup.com/GetMonitoringEvents", ReplyAction="*")]
        System.Threading.Tasks.Task<Jalvivik.BackupRestore.EntityMonitoringService.GetMonitoringEventsResponse> GetMonitoringEventsAsync(Jalvivik.BackupRestore.EntityMonitoringService.GetMonitoringEventsRequest request);
        
        // CODEGEN: Generating message contract since element name request from namespace sosonlinebackup.com is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="sosonlinebackup.com/GetHistoryRecoveryEvents", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        Jalvivik.BackupRestore.EntityMonitoringService.GetHistoryRecoveryEventsResponse GetHistoryRecoveryEvents(Jalvivik.BackupRestore.EntityMonitoringService.GetHistoryRecoveryEventsRequest1 request);
        
        [System.ServiceModel.OperationContractAttribute(Action="sosonlinebackup.com/GetHistoryRecoveryEvents", ReplyAction="*")]
        System.Threading.Tasks.Task<Jalvivik.BackupRestore.EntityMonitoringService.GetHistoryRecoveryEventsResponse> GetHistoryRecoveryEventsAsync(Jalvivik.BackupRestore.EntityMonitoringService.GetHistoryRecoveryEventsRequest1 request);
        
        // CODEGEN: Generating message contract since element name request from namespace sosonlinebackup.com is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="sosonlinebackup.com/GetHistoryTotalsPerDay", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        Jalvivik.BackupRestore.EntityMonitoringService.GetHistoryTotalsPerDayResponse GetHistoryTotalsPerDay(Jalvivik.BackupRestore.EntityMonitoringService.GetHistoryTotalsPerDayRequest1 request);
        
        [System.ServiceModel.OperationContractAttribute(Action="sosonlinebackup.com/GetHistoryTotalsPerDay", ReplyAction="*")]
        System.Threading.Tasks.Task<Jalvivik.BackupRestore.EntityMonitoringService.GetHistoryTotalsPerDayResponse> GetHistoryTotalsPerDayAsync(Jalvivik.BackupRestore.EntityMonitoringService.GetHistoryTotalsPerDayRequest1 request);
    }
}
