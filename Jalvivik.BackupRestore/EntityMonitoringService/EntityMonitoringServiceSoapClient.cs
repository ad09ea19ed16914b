namespace Jalvivik.BackupRestore.EntityMonitoringService {
    using System.Diagnostics;
    using System.ComponentModel;
    using System.Xml.Serialization;
    using System.ServiceModel;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class EntityMonitoringServiceSoapClient : System.ServiceModel.ClientBase<Jalvivik.BackupRestore.EntityMonitoringService.EntityMonitoringServiceSoap>, Jalvivik.BackupRestore.EntityMonitoringService.EntityMonitoringServiceSoap {
        
        public EntityMonitoringServiceSoapClient() {
        }
        
        public EntityMonitoringServiceSoapClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public EntityMonitoringServiceSoapClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public EntityMonitoringServiceSoapClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public EntityMonitoringServiceSoapClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        Jalvivik.BackupRestore.EntityMonitoringService.GetHistoryEventsResponse Jalvivik.BackupRestore.EntityMonitoringService.EntityMonitoringServiceSoap.GetHistoryEvents(Jalvivik.BackupRestore.EntityMonitoringService.GetHistoryEventsRequest request) {
            return base.Channel.GetHistoryEvents(request);
        }
        
        public Jalvivik.BackupRestore.EntityMonitoringService.GetHistoryEventsResult GetHistoryEvents(Jalvivik.BackupRestore.EntityMonitoringService.AuthHeader AuthHeader, Jalvivik.BackupRestore.EntityMonitoringService.GetEntityHistoryEventsRequest request) {
            Jalvivik.BackupRestore.EntityMonitoringService.GetHistoryEventsRequest inValue = new Jalvivik.BackupRestore.EntityMonitoringService.GetHistoryEventsRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.request = request;
            Jalvivik.BackupRestore.EntityMonitoringService.GetHistoryEventsResponse retVal = ((Jalvivik.BackupRestore.EntityMonitoringService.EntityMonitoringServiceSoap)(this)).GetHistoryEvents(inValue);
            return retVal.GetHistoryEventsResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<Jalvivik.BackupRestore.EntityMonitoringService.GetHistoryEventsResponse> Jalvivik.BackupRestore.EntityMonitoringService.EntityMonitoringServiceSoap.GetHistoryEventsAsync(Jalvivik.BackupRestore.EntityMonitoringService.GetHistoryEventsRequest request) {
            return base.Channel.GetHistoryEventsAsync(request);
        }
        
        public System.Threading.Tasks.Task<Jalvivik.BackupRestore.EntityMonitoringService.GetHistoryEventsResponse> GetHistoryEventsAsync(Jalvivik.BackupRestore.EntityMonitoringService.AuthHeader AuthHeader, Jalvivik.BackupRestore.EntityMonitoringService.GetEntityHistoryEventsRequest request) {
            Jalvivik.BackupRestore.EntityMonitoringService.GetHistoryEventsRequest inValue = new Jalvivik.BackupRestore.EntityMonitoringService.GetHistoryEventsRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.request = request;
            return ((Jalvivik.BackupRestore.EntityMonitoringService.EntityMonitoringServiceSoap)(this)).GetHistoryEventsAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        Jalvivik.BackupRestore.EntityMonitoringService.GetMonitoringEventsResponse Jalvivik.BackupRestore.EntityMonitoringService.EntityMonitoringServiceSoap.GetMonitoringEvents(Jalvivik.BackupRestore.EntityMonitoringService.GetMonitoringEventsRequest request) {
            return base.Channel.GetMonitoringEvents(request);
        }
        
        public Jalvivik.BackupRestore.EntityMonitoringService.GetMonitorEventsResult GetMonitoringEvents(Jalvivik.BackupRestore.EntityMonitoringService.AuthHeader AuthHeader, Jalvivik.BackupRestore.EntityMonitoringService.GetEntityMonitoringEventsRequest request) {
            Jalvivik.BackupRestore.EntityMonitoringService.GetMonitoringEventsRequest inValue = new Jalvivik.BackupRestore.EntityMonitoringService.GetMonitoringEventsRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.request = request;
            Jalvivik.BackupRestore.EntityMonitoringService.GetMonitoringEventsResponse retVal = ((Jalvivik.BackupRestore.EntityMonitoringService.EntityMonitoringServiceSoap)(this)).GetMonitoringEvents(inValue);
            return retVal.GetMonitoringEventsResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<Jalvivik.BackupRestore.EntityMonitoringService.GetMonitoringEventsResponse> Jalvivik.BackupRestore.EntityMonitoringService.EntityMonitoringServiceSoap.GetMonitoringEventsAsync(Jalvivik.BackupRestore.EntityMonitoringService.GetMonitoringEventsRequest request) {
            return base.Channel.GetMonitoringEventsAsync(request);
        }
        
        public System.Threading.Tasks.Task<Jalvivik.BackupRestore.EntityMonitoringService.GetMonitoringEventsResponse> GetMonitoringEventsAsync(Jalvivik.BackupRestore.EntityMonitoringService.AuthHeader AuthHeader, Jalvivik.BackupRestore.EntityMonitoringService.GetEntityMonitoringEventsRequest request) {
            Jalvivik.BackupRestore.EntityMonitoringService.GetMonitoringEventsRequest inValue = new Jalvivik.BackupRestore.EntityMonitoringService.GetMonitoringEventsRequest();
            inValue.AuthHeader = AuthHeader;
            inValue.request = request;
            return ((Jalvivik.BackupRestore.EntityMonitoringService.EntityMonitoringServiceSoap)(this)).GetMonitoringEventsAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        Jalvivik.BackupRestore.EntityMonitoringService.GetHistoryRecoveryEventsResponse Jalvivik.BackupRestore.EntityMonitoringService.EntityMonitoringServiceSoap.GetHistoryRecoveryEvents(Jalvivik.BackupRestore.EntityMonitoringService.GetHistoryRecoveryEventsRequest1 request) {
            return base.Channel.GetHistoryRecoveryEvents(request);
        }
        
        public Jalvivik.BackupRestore.EntityMonitoringService.GetHistoryRecoveryEventsResult GetHistoryRecoveryEvents(Jalvivik.BackupRestore.EntityMonitoringService.AuthHeader AuthHeader, Jalvivik.BackupRestore.EntityMonitoringService.GetHistoryRecoveryEventsRequest request) {
            Jalvivik.BackupRestore.EntityMonitoringService.GetHistoryRecoveryEventsRequest1 inValue = new Jalvivik.BackupRestore.EntityMonitoringService.GetHistoryRecoveryEventsRequest1();
            inValue.AuthHeader = AuthHeader;
            inValue.request = request;
            Jalvivik.BackupRestore.EntityMonitoringService.GetHistoryRecoveryEventsResponse retVal = ((Jalvivik.BackupRestore.EntityMonitoringService.EntityMonitoringServiceSoap)(this)).GetHistoryRecoveryEvents(inValue);
            return retVal.GetHistoryRecoveryEventsResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<Jalvivik.BackupRestore.EntityMonitoringService.GetHistoryRecoveryEventsResponse> Jalvivik.BackupRestore.EntityMonitoringService.EntityMonitoringServiceSoap.GetHistoryRecoveryEventsAsync(Jalvivik.BackupRestore.EntityMonitoringService.GetHistoryRecoveryEventsRequest1 request) {
            return base.Channel.GetHistoryRecoveryEventsAsync(request);
        }
        
        public System.Threading.Tasks.Task<Jalvivik.BackupRestore.EntityMonitoringService.GetHistoryRecoveryEventsResponse> GetHistoryRecoveryEventsAsync(Jalvivik.BackupRestore.EntityMonitoringService.AuthHeader AuthHeader, Jalvivik.BackupRestore.EntityMonitoringService.GetHistoryRecoveryEventsRequest request) {
            Jalvivik.BackupRestore.EntityMonitoringService.GetHistoryRecoveryEventsRequest1 inValue = new Jalvivik.BackupRestore.EntityMonitoringService.GetHistoryRecoveryEventsRequest1();
            inValue.AuthHeader = AuthHeader;
            inValue.request = request;
            return ((Jalvivik.BackupRestore.EntityMonitoringService.EntityMonitoringServiceSoap)(this)).GetHistoryRecoveryEventsAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        Jalvivik.BackupRestore.EntityMonitoringService.GetHistoryTotalsPerDayResponse Jalvivik.BackupRestore.EntityMonitoringService.EntityMonitoringServiceSoap.GetHistoryTotalsPerDay(Jalvivik.BackupRestore.EntityMonitoringService.GetHistoryTotalsPerDayRequest1 request) {
            return base.Channel.GetHistoryTotalsPerDay(request);
        }
        
        public Jalvivik.BackupRestore.EntityMonitoringService.GetHistoryEventsTotalsResult GetHistoryTotalsPerDay(Jalvivik.BackupRestore.EntityMonitoringService.AuthHeader AuthHeader, Jalvivik.BackupRestore.EntityMonitoringService.GetHistoryTotalsPerDayRequest request) {
            Jalvivik.BackupRestore.EntityMonitoringService.GetHistoryTotalsPerDayRequest1 inValue = new Jalvivik.BackupRestore.EntityMonitoringService.GetHistoryTotalsPerDayRequest1();
            inValue.AuthHeader = AuthHeader;
            inValue.request = request;
            Jalvivik.BackupRestore.EntityMonitoringService.GetHistoryTotalsPerDayResponse retVal = ((Jalvivik.BackupRestore.EntityMonitoringService.EntityMonitoringServiceSoap)(this)).GetHistoryTotalsPerDay(inValue);
            return retVal.GetHistoryTotalsPerDayResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<Jalvivik.BackupRestore.EntityMonitoringService.GetHistoryTotalsPerDayResponse> Jalvivik.BackupRestore.EntityMonitoringService.EntityMonitoringServiceSoap.GetHistoryTotalsPerDayAsync(Jalvivik.BackupRestore.EntityMonitoringService.GetHistoryTotalsPerDayRequest1 request) {
            return base.Channel.GetHistoryTotalsPerDayAsync(request);
        }
        
        public System.Threading.Tasks.Task<Jalvivik.BackupRestore.EntityMonitoringService.GetHistoryTotalsPerDayResponse> GetHistoryTotalsPerDayAsync(Jalvivik.BackupRestore.EntityMonitoringService.AuthHeader AuthHeader, Jalvivik.BackupRestore.EntityMonitoringService.GetHistoryTotalsPerDayRequest request) {
            Jalvivik.BackupRestore.EntityMonitoringService.GetHistoryTotalsPerDayRequest1 inValue = new Jalvivik.BackupRestore.EntityMonitoringService.GetHistoryTotalsPerDayRequest1();
            inValue.AuthHeader = AuthHeader;
            inValue.request = request;
            return ((Jalvivik.BackupRestore.EntityMonitoringService.EntityMonitoringServiceSoap)(this)).GetHistoryTotalsPerDayAsync(inValue);
        }
    }
}
