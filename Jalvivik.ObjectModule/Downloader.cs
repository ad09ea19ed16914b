/*
 * Derives from the common Downloader without adding members, giving this namespace its own type.
 */
namespace Jalvivik.ObjectModule
{
    public class Downloader : Jalvivik.Common.Downloader
    {
        public Downloader() : base()
        {
        }
    }
}
