/*
 * Named suite categories, with Invalid as the first, default zero value.
 */
namespace Jalvivik.Common
{
    public enum SuiteTypeTag
    {
        Invalid,
        AntiVirus,
        ISS,
        Premium,
        Unlimited,
        Ultimate,
        PremiumNoTuneup,
        ISP,
        TuneupSA,
        BackupSA
    }
}
