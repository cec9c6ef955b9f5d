/*
 * Typed resource request that also carries a load mode, set once at construction, which
 * ExternalResourceProvider hands to the resource loader when the request is processed.
 */
using ZENRIVAN.ResourceSystem.Common;

namespace ZENRIVAN.ResourceSystem.Infrastructure
{
    public class NetResourceRequest<TResourceType> : ResourceRequest<TResourceType>
    {
        public LoadMode LoadMode { get; private set; }

        public NetResourceRequest(LoadMode loadMode,
                                  OnResponse<TResourceType> onResponse,
                                  OnProgress onProgress,
                                  RequestPriority priority) : base(onResponse, onProgress, priority)
        {
            LoadMode = loadMode;
        }
    }
}
