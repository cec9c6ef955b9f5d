/*
 * Immutable pair of a file path, relative to the cache folder, and its hash. The cache uses it to
 * look files up and to add them.
 */
namespace ZENRIVAN.ResourceSystem.Common
{
    public class FileInfo
    {
        public string Path { get; private set; }
        public string HashCode { get; private set; }

        public FileInfo(string path, string hashCode)
        {
            Path = path;
            HashCode = hashCode;
        }
    }
}
