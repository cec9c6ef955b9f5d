/*
 * Content whose key is a string given by the caller, not taken from the URL. The key plays no part
 * in equality, so two instances with the same URL and hash compare equal even when their keys
 * differ.
 */
namespace ZENRIVAN.ResourceSystem.Common
{
    public class CustomLoadableContent : LoadableContent
    {
        protected string ContentKey { get; set; }
        
        public CustomLoadableContent(string contentKey, string downloadUrl, string hashCode) : base(downloadUrl, hashCode)
        {
            ContentKey = contentKey;
        }

        public CustomLoadableContent(string contentKey, string downloadUrlWithHashCode) : base(downloadUrlWithHashCode)
        {
            ContentKey = contentKey;
        }

        public override string GetKey()
        {
            return ContentKey;
        }
    }
}
