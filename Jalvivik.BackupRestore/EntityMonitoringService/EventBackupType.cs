namespace Jalvivik.BackupRestore.EntityMonitoringService {
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.9032.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="sosonlinebackup.com")]
    public enum EventBackupType {
        
        /// <remarks/>
        Online,
        
        /// <remarks/>
        ImageStream,
        
        /// <remarks/>
        Exchange,
        
        /// <remarks/>
        LiveProtect,
        
        /// <remarks/>
        MSSQL,
        
        /// <remarks/>
        ShadowProtectBackup,
        
        /// <remarks/>
        GeneralNotification,
        
        /// <remarks/>
        ApplianceHyperVBackup,
        
        /// <remarks/>
        ApplianceVmWareBackup,
        
        /// <remarks/>
        ApplianceFileFolderBackup,
        
        /// <remarks/>
        ApplianceExchangeBackup,
        
        /// <remarks/>
        ApplianceSQLBackup,
        
        /// <remarks/>
        ApplianceDRBackup,
    }
}
