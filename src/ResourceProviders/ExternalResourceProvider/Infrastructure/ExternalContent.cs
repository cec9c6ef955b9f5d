/*
 * Derives a cache key and hash code from a download url: the key is the url's local path without
 * its leading slash, e.g. "/textures/icon.png" becomes "textures/icon.png", and the hash comes
 * from a query parameter.
 */
using System;
using ZENRIVAN.Common.Extensions;
using ZENRIVAN.ResourceSystem.Common;

namespace ZENRIVAN.ResourceSystem.ResourceProviders.ExternalResourceProvider.Infrastructure
{
    public class ExternalContent : CustomLoadableContent
    {
        public ExternalContent(string downloadUrl) : 
            base(null, downloadUrl, null)
        {
            try
            {
                var uri = new Uri(downloadUrl);
                var hashCode = uri.GetUrlParam(HashCodeParam);
                var contentKey = uri.LocalPath;
                if (contentKey.StartsWith("/"))
                {
                    contentKey = contentKey.Substring(1);
                }        
                ContentKey = contentKey;
                HashCode = hashCode;
            }
            catch (Exception ex)
            {
                // Any parse failure, such as a relative or malformed url, is rethrown with the url
                // and the inner exception attached.
                throw new Exception($"Can't get url path and version code from url '{downloadUrl}' : {ex.Message}", ex);
            }
        }
    }
}
