namespace Jalvivik.BackupRestore.EntityMonitoringService {
    
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.9032.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="sosonlinebackup.com")]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class EventFilter : object, System.ComponentModel.INotifyPropertyChanged {
        
        private bool indicatorFilterDefinedField;
        
        private bool fromDateFilterDefinedField;
        
        private System.DateTime fromDateFilterValueField;
        
        private bool toDateFilterDefinedField;
        
        private System.DateTime toDateFilterValueField;
        
        private bool accountNameFilterDefinedField;
        
        private string accountNameFilterValueField;
        
        private System.Nullable<bool> accountTypeFilterIsNotDefinedField;
        
        private bool eventBackupTypeFilterDefinedField;
        
        private EventBackupType eventBackupTypeFilterValueField;
        
        private bool eventTypeFilterDefinedField;
        
        private HistoryEventType eventTypeFilterValueField;
        
        private bool statusFilterDefinedField;
        
        private bool systemNameFilterDefinedField;
        
        private string systemNameFilterValueField;
        
        private int pageIndexField;
        
        private int pageSizeField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=0)]
        public bool IndicatorFilterDefined {
            get {
                return this.indicatorFilterDefinedField;
            }
            set {
                this.indicatorFilterDefinedField = value;
                this.RaisePropertyChanged("IndicatorFilterDefined");
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=1)]
        public bool FromDateFilterDefined {
            get {
                return this.fromDateFilterDefinedField;
            }
            set {
                this.fromDateFilterDefinedField = value;
                this.RaisePropertyChanged("FromDateFilterDefined");
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=2)]
        public System.DateTime FromDateFilterValue {
            get {
                return this.fromDateFilterValueField;
            }
            set {
                this.fromDateFilterValueField = value;
                this.RaisePropertyChanged("FromDateFilterValue");
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=3)]
        public bool ToDateFilterDefined {
            get {
                return this.toDateFilterDefinedField;
            }
            set {
                this.toDateFilterDefinedField = value;
                this.RaisePropertyChanged("ToDateFilterDefined");
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=4)]
        public System.DateTime ToDateFilterValue {
            get {
                return this.toDateFilterValueField;
            }
            set {
                this.toDateFilterValueField = value;
                this.RaisePropertyChanged("ToDateFilterValue");
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=5)]
        public bool AccountNameFilterDefined {
            get {
                return this.accountNameFilterDefinedField;
            }
            set {
                this.accountNameFilterDefinedField = value;
                this.RaisePropertyChanged("AccountNameFilterDefined");
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=6)]
        public string AccountNameFilterValue {
            get {
                return this.accountNameFilterValueField;
            }
            set {
                this.accountNameFilterValueField = value;
                this.RaisePropertyChanged("AccountNameFilterValue");
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true, Order=7)]
        public System.Nullable<bool> AccountTypeFilterIsNotDefined {
            get {
                return this.accountTypeFilterIsNotDefinedField;
            }
            set {
                this.accountTypeFilterIsNotDefinedField = value;
                this.RaisePropertyChanged("AccountTypeFilterIsNotDefined");
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=8)]
        public bool EventBackupTypeFilterDefined {
            get {
                return this.eventBackupTypeFilterDefinedField;
            }
            set {
                this.eventBackupTypeFilterDefinedField = value;
                this.RaisePropertyChanged("EventBackupTypeFilterDefined");
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=9)]
        public EventBackupType EventBackupTypeFilterValue {
            get {
                return this.eventBackupTypeFilterValueField;
            }
            set {
                this.eventBackupTypeFilterValueField = value;
                this.RaisePropertyChanged("EventBackupTypeFilterValue");
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=10)]
        public bool EventTypeFilterDefined {
            get {
                return this.eventTypeFilterDefinedField;
            }
            set {
                this.eventTypeFilterDefinedField = value;
                this.RaisePropertyChanged("EventTypeFilterDefined");
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=11)]
        public HistoryEventType EventTypeFilterValue {
            get {
                return this.eventTypeFilterValueField;
            }
            set {
                this.eventTypeFilterValueField = value;
                this.RaisePropertyChanged("EventTypeFilterValue");
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=12)]
        public bool StatusFilterDefined {
            get {
                return this.statusFilterDefinedField;
            }
            set {
                this.statusFilterDefinedField = value;
                this.RaisePropertyChanged("StatusFilterDefined");
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=13)]
        public bool SystemNameFilterDefined {
            get {
                return this.systemNameFilterDefinedField;
            }
            set {
                this.systemNameFilterDefinedField = value;
                this.RaisePropertyChanged("SystemNameFilterDefined");
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=14)]
        public string SystemNameFilterValue {
            get {
                return this.systemNameFilterValueField;
            }
            set {
                this.systemNameFilterValueField = value;
                this.RaisePropertyChanged("SystemNameFilterValue");
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=15)]
        public int PageIndex {
            get {
                return this.pageIndexField;
            }
            set {
                this.pageIndexField = value;
                this.RaisePropertyChanged("PageIndex");
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=16)]
        public int PageSize {
            get {
                return this.pageSizeField;
            }
            set {
                this.pageSizeField = value;
                this.RaisePropertyChanged("PageSize");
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
