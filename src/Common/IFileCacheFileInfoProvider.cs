/*
 * Maps a content item to the FileInfo under which the file cache stores it.
 */
namespace ZENRIVAN.ResourceSystem.Common
{
    public interface IFileCacheFileInfoProvider
    {
        FileInfo GetFileInfo(LoadableContent content);
    }
}
