/*
 * Lets callers reach the Resources-folder provider directly from a ResourceSystem. Each method
 * looks up the bound provider and forwards its arguments unchanged, so the provider must be bound
 * first or the lookup throws.
 */
using ZENRIVAN.ResourceSystem.Infrastructure;
using ZENRIVAN.ResourceSystem.ResourceProviders.ManifestResourceProvider.Requests;
using System.Collections.Generic;

namespace ZENRIVAN.ResourceSystem.ResourceProviders.ResourceFolderResourceProvider
{
    public static class ResourceFolderResourceProviderExtensions
    {
        public static LoadAssetRequest<TAssetType> LoadAsset<TAssetType>(this ResourceSystem resourceSystem,
            string assetKey, OnProgress onProgress, OnResponse<TAssetType> onResponse,
            RequestPriority priority = RequestPriority.Medium)
            where TAssetType : class
        {
            // The lookup matches the exact bound type, so a subclass bound under its own type is
            // not found here.
            return resourceSystem.GetResourceProvider<ResourceFolderResourceProvider>().LoadAsset(assetKey, onProgress, onResponse, priority);
        }

        public static List<LoadAssetRequest<TAssetType>> LoadAssets<TAssetType>(this ResourceSystem resourceSystem,
            List<string> assetKeys, OnProgress onProgress, OnResponse onResponse,
            RequestPriority priority = RequestPriority.Medium) where TAssetType : class
        {
            return resourceSystem.GetResourceProvider<ResourceFolderResourceProvider>().LoadAssets<TAssetType>(assetKeys, onProgress, onResponse, priority);
        }

        public static void UnloadUnusedAssets(this ResourceSystem resourceSystem)
        {
            resourceSystem.GetResourceProvider<ResourceFolderResourceProvider>().UnloadUnusedAssets();
        }
    }
}
