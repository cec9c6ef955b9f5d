using ZENRIVAN.ResourceSystem.Common;

namespace ZENRIVAN.ResourceSystem.Example.CallerParts
{
    /// <summary>
    /// A content is cached under its key, with its hash.
    /// </summary>
    public class FileCacheFileInfoProvider : IFileCacheFileInfoProvider
    {
        public FileInfo GetFileInfo(LoadableContent content)
        {
            return new FileInfo(content.GetKey(), content.HashCode);
        }
    }
}
