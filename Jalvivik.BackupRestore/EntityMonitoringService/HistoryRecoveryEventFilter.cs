namespace Jalvivik.BackupRestore.EntityMonitoringService {
    
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.9032.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="sosonlinebackup.com")]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class HistoryRecoveryEventFilter : object, System.ComponentModel.INotifyPropertyChanged {
        
        private bool fromDateFilterDefinedField;
        
        private bool toDateFilterDefinedField;
        
        private bool accountNameFilterDefinedField;
        
        private string accountNameFilterValueField;
        
        private bool systemNameFilterDefinedField;
        
        private int pageIndexField;
        
        private int pageSizeField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=0)]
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
        [System.Xml.Serialization.XmlElementAttribute(Order=1)]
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
        [System.Xml.Serialization.XmlElementAttribute(Order=2)]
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
        [System.Xml.Serialization.XmlElementAttribute(Order=3)]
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
        [System.Xml.Serialization.XmlElementAttribute(Order=4)]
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
        [System.Xml.Serialization.XmlElementAttribute(Order=5)]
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
        [System.Xml.Serialization.XmlElementAttribute(Order=6)]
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
