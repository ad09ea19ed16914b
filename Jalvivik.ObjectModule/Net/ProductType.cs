using System.Runtime.Serialization;

namespace Jalvivik.ObjectModule.Net
{
    /// <summary>
    /// The products the service knows. LocalConfig.IsSMBProduct sizes its table by the member
    /// count and indexes it by (int)ProductType, so the values run 0..N-1 in declaration order.
    /// </summary>
    [DataContract(Name = "ProductType")]
    public enum ProductType
    {
        /// <summary>
        /// UnknownProduct is 0, the value of an unset ProductType. Add new members at the end,
        /// because inserting one shifts the indexes into LocalConfig.IsSMBProduct's table.
        /// </summary>
        [EnumMember]
        UnknownProduct,
        [EnumMember]
        SuiteProduct,
        [EnumMember]
        BackupStandAloneProduct,
        [EnumMember]
        TuneupStandAloneProduct,
        [EnumMember]
        AntivirusStandAloneProduct,
        [EnumMember]
        AndroidProduct,
        [EnumMember]
        MacProduct,
        /// <summary>
        /// Firewall and Prevention are named only by the service's "deactivate" command line.
        /// </summary>
        [EnumMember]
        Firewall,
        [EnumMember]
        Prevention
    }
}
