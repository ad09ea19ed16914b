/*
 * Plain field holder for one app; GetAppItemFromPackage fills it from package metadata and
 * GetAppItem sets Capabilities.
 */
namespace Jalvivik.ObjectModule.AppsMgr
{
    public class AppItem
    {
        public AppType Type;
        public string PublisherdName;
        public string PublisherdID;
        public string DisplayName;
        public string IDFamilyName;
        public string Path;
        public string LogoPath;
        public AppCapability Capabilities;
        public bool Hidden;
    }
}
