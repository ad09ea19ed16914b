/*
 * Image kinds with explicit numbers, so each keeps its integer even if members are reordered;
 * Custom is 0 and therefore the default value.
 */
namespace Jalvivik.CustomControls.WPF.Enums
{
    public enum ImageTypeEnum
    {
        Custom = 0,
        CloseButton = 1,
        MinButton = 2,
        HelpButton = 3,
        UpgradeButton = 4,
        LoginButton = 5,
        LogoutButton = 6,
        Security_Settings = 7,
        Security_Schedule = 8,
        Security_History = 9,
        Security_Report = 10,
        Customize = 11,
        Delete = 12,
        DeleteAll = 13,
        Details = 14,
        Report = 15,
        Info = 16,
        Edit = 17,
        Scan = 18
    }
}
