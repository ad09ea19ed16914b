namespace Jalvivik.BackupRestore.EntityMonitoringService {
    
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.9032.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="sosonlinebackup.com")]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class GetHistoryRecoveryEventsResult : object, System.ComponentModel.INotifyPropertyChanged {
        
        private HistoryRecoveryEvent[] historyRecoveryEventsDataField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=0)]
        public HistoryRecoveryEvent[] HistoryRecoveryEventsData {
            get {
                return this.historyRecoveryEventsDataField;
            }
            set {
                this.historyRecoveryEventsDataField = value;
                this.RaisePropertyChanged("HistoryRecoveryEventsData");
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
