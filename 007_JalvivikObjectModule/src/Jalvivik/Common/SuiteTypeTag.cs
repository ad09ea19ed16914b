using System.ServiceModel;

namespace Jalvivik.Common
{
    /// <summary>
    /// Zero is reserved for Invalid so that an unset value is not read as a real suite.
    /// </summary>
    public enum SuiteTypeTag
    {
        Invalid = 0,
        AntiVirus = 1,
        ISS = 2,
        Premium = 3,
        Unlimited = 4,
        Ultimate = 5,
        PremiumNoTuneup = 6,
        ISP = 7,
        TuneupSA = 8,
        BackupSA = 9
    }
}
