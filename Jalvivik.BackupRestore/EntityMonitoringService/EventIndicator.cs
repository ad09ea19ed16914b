namespace Jalvivik.BackupRestore.EntityMonitoringService {
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.9032.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="sosonlinebackup.com")]
    public enum EventIndicator {
        
        /// <remarks/>
        Ok,
        
        /// <remarks/>
        Warning,
        
        /// <remarks/>
        Error,
    }
}
