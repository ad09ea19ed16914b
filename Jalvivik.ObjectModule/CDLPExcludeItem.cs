/*
 * Plain record pairing an excluded path with its WSAExcludeItemType.
 */
namespace Jalvivik.ObjectModule
{
    public class CDLPExcludeItem
    {
        public string path;
        public WSAExcludeItemType itemType;
    }
}
