/*
 * Brand and product image choices for a product header; in both enums None is first, so it is the
 * default.
 */
namespace Jalvivik.CustomControls.WPF
{
    public enum TD_ProductHeader_BrandImageType
    {
        None,
        Custom,
        NordeVik,
    }

    public enum TD_ProductHeader_ProductImageType
    {
        None,
        Custom,
        AntiVirus,
        ISS,
        Premium,
        Unlimited,
        TuneupSA,
        BackupSA,
    }
}
