/*
 * Eleven suite types; Invalid is the zero default value.
 */
namespace Jalvivik.ManagementConsole.VM
{
    public enum SuiteTypeEnum { Invalid, AntiVirus, ISS, ISP, Premium, PremiumNoTuneup, Unlimited, Ultimate, TuneupSA, BackupSA, Dynamic };
}
