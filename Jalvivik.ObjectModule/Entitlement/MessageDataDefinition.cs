/*
 * Entitlement vocabulary covering build type, feature names, component codes and type codes.
 * BuildType and FeatureNames keep zero for unset values, while EntitlementComp gives zero to AM
 * and EntitlementTypeCodes gives it to IP.
 */
namespace Jalvivik.ObjectModule.Entitlement
{
    public enum BuildType
    {
        Invalid = 0,
        Full = 1,
        Trial = 2    
    }

    public enum FeatureNames
    {
        Unknown = 0,
        AntiVirus,
        Tuneup,
        ParentalControls,
        Backup,
        LastPassPasswordManager,
        IdentityProtection,
        VPN
    }

    public enum EntitlementComp
    {
        AM=0,
        PT,
        CO,
        PR,
        VPN,
        PWDMGR,
        IDNMGR,
        Unknown,
        Scam,
    }

    public enum EntitlementTypeCodes
    {
        IP = 0,
        TR = 1,
        None
    }
}
