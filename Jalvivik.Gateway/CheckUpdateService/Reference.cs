namespace Jalvivik.Gateway.CheckUpdateService {
    using System;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.2053.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.api.vendor.example/webservices/")]
    public class CheckUpdatesResponse : object, System.ComponentModel.INotifyPropertyChanged {
        
        private Result resultField;
        
        private string errorDescriptionField;
        
        private string urlToDownloadField;
        
        private string packageLabelField;
        
        private bool uIRequiredField;
        
        private bool waitUpdateToCompleteField;
        
        private string argumentField;
        
        private bool deleteResourcesOnCompleteField;
        
        private string innerSetupFileNameField;
        
        private bool runPackageField;
        
        private string extraData1Field;
        
        private string extraData2Field;
        
        [System.Xml.Serialization.XmlElementAttribute(Order=0)]
        public Result Result {
            get {
                return this.resultField;
            }
            set {
                this.resultField = value;
                this.RaisePropertyChanged("Result");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=1)]
        public string ErrorDescription {
            get {
                return this.errorDescriptionField;
            }
            set {
                this.errorDescriptionField = value;
                this.RaisePropertyChanged("ErrorDescription");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=2)]
        public string UrlToDownload {
            get {
                return this.urlToDownloadField;
            }
            set {
                this.urlToDownloadField = value;
                this.RaisePropertyChanged("UrlToDownload");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=3)]
        public string PackageLabel {
            get {
                return this.packageLabelField;
            }
            set {
                this.packageLabelField = value;
                this.RaisePropertyChanged("PackageLabel");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=4)]
        public bool UIRequired {
            get {
                return this.uIRequiredField;
            }
            set {
                this.uIRequiredField = value;
                this.RaisePropertyChanged("UIRequired");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=5)]
        public bool WaitUpdateToComplete {
            get {
                return this.waitUpdateToCompleteField;
            }
            set {
                this.waitUpdateToCompleteField = value;
                this.RaisePropertyChanged("WaitUpdateToComplete");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=6)]
        public string Argument {
            get {
                return this.argumentField;
            }
            set {
                this.argumentField = value;
                this.RaisePropertyChanged("Argument");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=7)]
        public bool DeleteResourcesOnComplete {
            get {
                return this.deleteResourcesOnCompleteField;
            }
            set {
                this.deleteResourcesOnCompleteField = value;
                this.RaisePropertyChanged("DeleteResourcesOnComplete");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=8)]
        public string InnerSetupFileName {
            get {
                return this.innerSetupFileNameField;
            }
            set {
                this.innerSetupFileNameField = value;
                this.RaisePropertyChanged("InnerSetupFileName");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=9)]
        public bool RunPackage {
            get {
                return this.runPackageField;
            }
            set {
                this.runPackageField = value;
                this.RaisePropertyChanged("RunPackage");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=10)]
        public string ExtraData1 {
            get {
                return this.extraData1Field;
            }
            set {
                this.extraData1Field = value;
                this.RaisePropertyChanged("ExtraData1");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=11)]
        public string ExtraData2 {
            get {
                return this.extraData2Field;
            }
            set {
                this.extraData2Field = value;
                this.RaisePropertyChanged("ExtraData2");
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
    
    [System.Serializable()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.2053.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.api.vendor.example/webservices/")]
    public enum Result {
        
        Success,
        
        NotReady,
        
        Failure,
        
        InvalidCredentials,
        
        InvalidArguments,
        
        NodeNotFound,
        
        KeyNotActivated,
        
        NotSupported,
    }
    
    [System.Serializable()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.2053.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.api.vendor.example/webservices/")]
    public enum SuiteType {
        
        AM,
        
        ISS,
        
        ISSPS,
        
        TDUS,
    }
    
    [System.Serializable()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.2053.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.api.vendor.example/webservices/")]
    public enum SubSuiteType {
        
        None,
        
        NoTuneup,
        
        Staples,
    }
    
    [System.Serializable()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.2053.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.api.vendor.example/webservices/")]
    public enum Component {
        
        WebInstaller,
        
        PrimaryProduct,
        
        AVSignatureUpdates,
        
        AVFullSignaturePackage,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://www.api.vendor.example/webservices/", ConfigurationName="CheckUpdateService.CUManagerWSSoap")]
    public interface CUManagerWSSoap {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.api.vendor.example/webservices/CheckUpdates", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        Jalvivik.Gateway.CheckUpdateService.CheckUpdatesResponse CheckUpdates(string AuthenticateUser, string AuthenticatePassword, string AuthenticateDbgPassword, string ActivationKey, string NodeID, Jalvivik.Gateway.CheckUpdateService.SuiteType SuiteType, Jalvivik.Gateway.CheckUpdateService.SubSuiteType SubSuiteType, string BuildType, Jalvivik.Gateway.CheckUpdateService.Component Component, Jalvivik.Gateway.CheckUpdateService.KeyValuePair[] KeyFiles, string ProductLang, string OSLang, string OperatingSystem, string Platform, string Region, string Labels, int ClientConfigUpdateStatus, bool Installer, bool IsExpired, string ExtraData);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.api.vendor.example/webservices/CheckUpdates", ReplyAction="*")]
        System.Threading.Tasks.Task<Jalvivik.Gateway.CheckUpdateService.CheckUpdatesResponse> CheckUpdatesAsync(string AuthenticateUser, string AuthenticatePassword, string AuthenticateDbgPassword, string ActivationKey, string NodeID, Jalvivik.Gateway.CheckUpdateService.SuiteType SuiteType, Jalvivik.Gateway.CheckUpdateService.SubSuiteType SubSuiteType, string BuildType, Jalvivik.Gateway.CheckUpdateService.Component Component, Jalvivik.Gateway.CheckUpdateService.KeyValuePair[] KeyFiles, string ProductLang, string OSLang, string OperatingSystem, string Platform, string Region, string Labels, int ClientConfigUpdateStatus, bool Installer, bool IsExpired, string ExtraData);
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class CUManagerWSSoapClient : System.ServiceModel.ClientBase<Jalvivik.Gateway.CheckUpdateService.CUManagerWSSoap>, Jalvivik.Gateway.CheckUpdateService.CUManagerWSSoap {
        
        public CUManagerWSSoapClient() {
        }
        
        public CUManagerWSSoapClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public CUManagerWSSoapClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public CUManagerWSSoapClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public CUManagerWSSoapClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public Jalvivik.Gateway.CheckUpdateService.CheckUpdatesResponse CheckUpdates(string AuthenticateUser, string AuthenticatePassword, string AuthenticateDbgPassword, string ActivationKey, string NodeID, Jalvivik.Gateway.CheckUpdateService.SuiteType SuiteType, Jalvivik.Gateway.CheckUpdateService.SubSuiteType SubSuiteType, string BuildType, Jalvivik.Gateway.CheckUpdateService.Component Component, Jalvivik.Gateway.CheckUpdateService.KeyValuePair[] KeyFiles, string ProductLang, string OSLang, string OperatingSystem, string Platform, string Region, string Labels, int ClientConfigUpdateStatus, bool Installer, bool IsExpired, string ExtraData) {
            return base.Channel.CheckUpdates(AuthenticateUser, AuthenticatePassword, AuthenticateDbgPassword, ActivationKey, NodeID, SuiteType, SubSuiteType, BuildType, Component, KeyFiles, ProductLang, OSLang, OperatingSystem, Platform, Region, Labels, ClientConfigUpdateStatus, Installer, IsExpired, ExtraData);
        }
        
        public System.Threading.Tasks.Task<Jalvivik.Gateway.CheckUpdateService.CheckUpdatesResponse> CheckUpdatesAsync(string AuthenticateUser, string AuthenticatePassword, string AuthenticateDbgPassword, string ActivationKey, string NodeID, Jalvivik.Gateway.CheckUpdateService.SuiteType SuiteType, Jalvivik.Gateway.CheckUpdateService.SubSuiteType SubSuiteType, string BuildType, Jalvivik.Gateway.CheckUpdateService.Component Component, Jalvivik.Gateway.CheckUpdateService.KeyValuePair[] KeyFiles, string ProductLang, string OSLang, string OperatingSystem, string Platform, string Region, string Labels, int ClientConfigUpdateStatus, bool Installer, bool IsExpired, string ExtraData) {
            return base.Channel.CheckUpdatesAsync(AuthenticateUser, AuthenticatePassword, AuthenticateDbgPassword, ActivationKey, NodeID, SuiteType, SubSuiteType, BuildType, Component, KeyFiles, ProductLang, OSLang, OperatingSystem, Platform, Region, Labels, ClientConfigUpdateStatus, Installer, IsExpired, ExtraData);
        }
    }
}
