namespace Jalvivik.BackupRestore.AccountManagementService {
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.9032.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="sosonlinebackup.com")]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class ChangeAccountLicenseKeyRequest : SecureRequest {
        
        private string licenseKeyField;
        
        [System.Xml.Serialization.XmlElementAttribute(Order=0)]
        public string LicenseKey {
            get {
                return this.licenseKeyField;
            }
            set {
                this.licenseKeyField = value;
                this.RaisePropertyChanged("LicenseKey");
            }
        }
    }
}
