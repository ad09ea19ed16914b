using System.Runtime.Serialization;

namespace Jalvivik.ObjectModule.Net
{
    /// <summary>
    /// The campaign a screen asks the message backend for; its name is sent in the request URL.
    /// </summary>
    [DataContract(Name = "MessageRequestType")]
    public enum MessageRequestType
    {
        /// <summary>
        /// OLB is the only member and so also the default value 0.
        /// </summary>
        [EnumMember]
        OLB
    }
}
