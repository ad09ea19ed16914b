namespace Jalvivik.BackupRestore.EntityMonitoringService {
    
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.9032.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="sosonlinebackup.com")]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class HistoryEvent : object, System.ComponentModel.INotifyPropertyChanged {
        
        private EventIndicator indicatorField;
        
        private HistoryEventType eventTypeField;
        
        private string accountNameField;
        
        private AccountType accountTypeField;
        
        private string systemNameField;
        
        private System.Nullable<System.DateTime> clientDateField;
        
        private System.Nullable<bool> isScheduledField;
        
        private System.Nullable<long> totalFilesCountField;
        
        private System.Nullable<long> totalFilesSizeField;
        
        private System.Nullable<long> errorFilesCountField;
        
        private System.Nullable<long> errorFilesSizeField;
        
        private System.Nullable<long> uploadedFilesCountField;
        
        private System.Nullable<long> uploadedFilesSizeField;
        
        private System.Nullable<long> unchangedFilesCountField;
        
        private System.Nullable<long> unchangedFilesSizeField;
        
        private System.Nullable<long> backupDurationField;
        
        private EventBackupType eventBackupTypeField;
        
        private string jobNameField;
        
        private System.Nullable<int> entityIdField;
        
        private string backupSummaryField;
        
        private string descriptionField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=0)]
        public EventIndicator Indicator {
            get {
                return this.indicatorField;
            }
            set {
                this.indicatorField = value;
                this.RaisePropertyChanged("Indicator");
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=1)]
        public HistoryEventType EventType {
            get {
                return this.eventTypeField;
            }
            set {
                this.eventTypeField = value;
                this.RaisePropertyChanged("EventType");
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=2)]
        public string AccountName {
            get {
                return this.accountNameField;
            }
            set {
                this.accountNameField = value;
                this.RaisePropertyChanged("AccountName");
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=3)]
        public AccountType AccountType {
            get {
                return this.accountTypeField;
            }
            set {
                this.accountTypeField = value;
                this.RaisePropertyChanged("AccountType");
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=4)]
        public string SystemName {
            get {
                return this.systemNameField;
            }
            set {
                this.systemNameField = value;
                this.RaisePropertyChanged("SystemName");
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true, Order=5)]
        public System.Nullable<System.DateTime> ClientDate {
            get {
                return this.clientDateField;
            }
            set {
                this.clientDateField = value;
                this.RaisePropertyChanged("ClientDate");
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true, Order=6)]
        public System.Nullable<bool> IsScheduled {
            get {
                return this.isScheduledField;
            }
            set {
                this.isScheduledField = value;
                this.RaisePropertyChanged("IsScheduled");
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true, Order=7)]
        public System.Nullable<long> TotalFilesCount {
            get {
                return this.totalFilesCountField;
            }
            set {
                this.totalFilesCountField = value;
                this.RaisePropertyChanged("TotalFilesCount");
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true, Order=8)]
        public System.Nullable<long> TotalFilesSize {
            get {
                return this.totalFilesSizeField;
            }
            set {
                this.totalFilesSizeField = value;
                this.RaisePropertyChanged("TotalFilesSize");
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true, Order=9)]
        public System.Nullable<long> ErrorFilesCount {
            get {
                return this.errorFilesCountField;
            }
            set {
                this.errorFilesCountField = value;
                this.RaisePropertyChanged("ErrorFilesCount");
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true, Order=10)]
        public System.Nullable<long> ErrorFilesSize {
            get {
                return this.errorFilesSizeField;
            }
            set {
                this.errorFilesSizeField = value;
                this.RaisePropertyChanged("ErrorFilesSize");
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true, Order=11)]
        public System.Nullable<long> UploadedFilesCount {
            get {
                return this.uploadedFilesCountField;
            }
            set {
                this.uploadedFilesCountField = value;
                this.RaisePropertyChanged("UploadedFilesCount");
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true, Order=12)]
        public System.Nullable<long> UploadedFilesSize {
            get {
                return this.uploadedFilesSizeField;
            }
            set {
                this.uploadedFilesSizeField = value;
                this.RaisePropertyChanged("UploadedFilesSize");
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true, Order=13)]
        public System.Nullable<long> UnchangedFilesCount {
            get {
                return this.unchangedFilesCountField;
            }
            set {
                this.unchangedFilesCountField = value;
                this.RaisePropertyChanged("UnchangedFilesCount");
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true, Order=14)]
        public System.Nullable<long> UnchangedFilesSize {
            get {
                return this.unchangedFilesSizeField;
            }
            set {
                this.unchangedFilesSizeField = value;
                this.RaisePropertyChanged("UnchangedFilesSize");
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true, Order=15)]
        public System.Nullable<long> BackupDuration {
            get {
                return this.backupDurationField;
            }
            set {
                this.backupDurationField = value;
                this.RaisePropertyChanged("BackupDuration");
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=16)]
        public EventBackupType EventBackupType {
            get {
                return this.eventBackupTypeField;
            }
            set {
                this.eventBackupTypeField = value;
                this.RaisePropertyChanged("EventBackupType");
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=17)]
        public string JobName {
            get {
                return this.jobNameField;
            }
            set {
                this.jobNameField = value;
                this.RaisePropertyChanged("JobName");
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true, Order=18)]
        public System.Nullable<int> EntityId {
            get {
                return this.entityIdField;
            }
            set {
                this.entityIdField = value;
                this.RaisePropertyChanged("EntityId");
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=19)]
        public string BackupSummary {
            get {
                return this.backupSummaryField;
            }
            set {
                this.backupSummaryField = value;
                this.RaisePropertyChanged("BackupSummary");
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=20)]
        public string Description {
            get {
                return this.descriptionField;
            }
            set {
                this.descriptionField = value;
                this.RaisePropertyChanged("Description");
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
