/*
 * Network request created for a plain url; the provider builds an ExternalContent from Url and
 * loads that.
 */
using ZENRIVAN.ResourceSystem.Common;
using ZENRIVAN.ResourceSystem.Infrastructure;

namespace ZENRIVAN.ResourceSystem.ResourceProviders.ExternalResourceProvider.Requests
{
    public class LoadExternalResourceRequest<TResourceType> : NetResourceRequest<TResourceType>
    {
        /// <summary>
        /// Holds the url exactly as passed; parsing into a content key happens in ExternalContent.
        /// </summary>
        public string Url { get; private set; }

        public LoadExternalResourceRequest(string url, 
                                           LoadMode loadMode, 
                                           OnResponse<TResourceType> onResponse, 
                                           OnProgress onProgress, 
                                           RequestPriority priority) : base(loadMode, onResponse, onProgress, priority)
        {
            Url = url;
        }
    }
}
