namespace Jalvivik.BackupRestore.EntityMonitoringService {
    
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="GetHistoryTotalsPerDayResponse", WrapperNamespace="sosonlinebackup.com", IsWrapped=true)]
    public partial class GetHistoryTotalsPerDayResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="sosonlinebackup.com", Order=0)]
        public GetHistoryEventsTotalsResult GetHistoryTotalsPerDayResult;
        
        public GetHistoryTotalsPerDayResponse() {
        }
    }
}
