/*
 * Settings slider modes and task visibility states, each keeping zero for an unset value.
 */
namespace Jalvivik.ObjectModule.Common
{
    public enum SettingsSliderMode
    {
        Invalid = 0,
        Recommended,
        Custom,		
    }

    public enum TaskVisibilityType
    {
        Unknow = 0,
        Background = 1,
        LaunchedMaximized = 2,
        LaunchedMinimized = 3
    }
}
