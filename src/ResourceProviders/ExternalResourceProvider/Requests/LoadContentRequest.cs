/*
 * Network request that keeps the caller-supplied content object it was created for; the provider
 * captures that same object for loading.
 */
using ZENRIVAN.ResourceSystem.Common;
using ZENRIVAN.ResourceSystem.Infrastructure;

namespace ZENRIVAN.ResourceSystem.ResourceProviders.ExternalResourceProvider.Requests
{
    public class LoadContentRequest<TContentType, TContentResourceType> : NetResourceRequest<TContentResourceType> 
    {
        /// <summary>
        /// Set once at construction; the provider passes the same instance to ResourceLoader.
        /// </summary>
        public TContentType Content { get; private set; }

        public LoadContentRequest(TContentType content, 
                                  LoadMode loadMode, 
                                  OnResponse<TContentResourceType> onResponse, 
                                  OnProgress onProgress, 
                                  RequestPriority priority) : base(loadMode, onResponse, onProgress, priority)
        {
            Content = content;
        }
    }
}
