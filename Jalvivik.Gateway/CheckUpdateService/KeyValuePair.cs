namespace Jalvivik.Gateway.CheckUpdateService {
    
    
    /// <summary>
    /// Key file entry of the CheckUpdates request (KeyFiles): a file name and its value.
    /// </summary>
    [System.Serializable()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.api.vendor.example/webservices/")]
    public class KeyValuePair {
        
        /// <summary>
        /// The Order values make Key always serialize before Value. Once one member has an Order,
        /// every serialized member of the type needs one.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(Order=0)]
        public string Key { get; set; }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=1)]
        public string Value { get; set; }
    }
}
