namespace Jalvivik.BackupRestore.EntityMonitoringService {
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.9032.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="sosonlinebackup.com")]
    public enum HistoryEventType {
        
        /// <remarks/>
        BackupStarted,
        
        /// <remarks/>
        BackupCompleted,
        
        /// <remarks/>
        GeneralNotification,
        
        /// <remarks/>
        NoProgressEvent1,
        
        /// <remarks/>
        NoProgressEvent2,
    }
}
