using System.Collections.Generic;
using ZENRIVAN.ResourceSystem.Common;
using ZENRIVAN.ResourceSystem.Infrastructure;
using ZENRIVAN.ResourceSystem.ResourceProviders.ManifestResourceProvider.Infrastructure;
using ZENRIVAN.ResourceSystem.ResourceProviders.ManifestResourceProvider.Requests;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ZENRIVAN.ResourceSystem.ResourceProviders.ExternalResourceProvider
{
    using ZENRIVAN.ResourceSystem.ResourceProviders.ManifestResourceProvider;

    /// <summary>
    /// Shortcuts that forward each call to the ManifestResourceProvider registered on the resource
    /// system.
    /// </summary>
    public static class ManifestResourceProviderExtensions
    {
        /// <summary>
        /// Load asset by key from manifest
        /// </summary>
        /// <param name="resourceSystem">The ResourceSystem instance</param>
        /// <param name="assetKey">The asset key of the asset in Manifest</param>
        /// <param name="onResponse">The action will called after asset loaded or failed</param>
        /// <param name="onProgress">The action with percent of current progress</param>
        /// <param name="priority">The asset will load with this priority</param>
        /// <param name="forceReferenceInfo">Reference info for resource, by default will get from manifest (use your own if need different load dependecies info from manifest, advanded using only)</param>
        /// <returns>Asset load request</returns>
        public static LoadAssetRequest<TAssetType> LoadAsset<TAssetType>(this ResourceSystem resourceSystem,
                                                                         string assetKey,
                                                                         IReferrer referrer,
                                                                         OnResponse<TAssetType> onResponse,
                                                                         OnProgress onProgress = null,
                                                                         RequestPriority priority = RequestPriority.Medium,
                                                                         ReferenceInfo forceReferenceInfo = null) where TAssetType : class
        {
            // Fails inside GetResourceProvider if no ManifestResourceProvider has been registered.
            var resourceProvider = resourceSystem.GetResourceProvider<ManifestResourceProvider>();
            return resourceProvider.LoadAsset(assetKey,
                                              referrer,
                                              onResponse,
                                              onProgress,
                                              priority,
                                              forceReferenceInfo);
        }

        /// <summary>
        /// Load multiple assets by keys from manifest
        /// </summary>
        /// <param name="resourceSystem">The ResourceSystem instance</param>
        /// <param name="assetKeys">The asset keys of the assets in Manifest</param>
        /// <param name="onResponse">The action will called after every asset loaded or failed</param>
        /// <param name="onProgress">The action with percent of current progress</param>
        /// <param name="priority">The assets will load with this priority</param>
        /// <param name="forceReferenceInfo">Reference info for resource, by default will get from manifest (use your own if need different load dependecies info from manifest, advanded using only)</param>
        /// <returns>List of asset load requests</returns>
        public static List<LoadAssetRequest<TAssetType>> LoadAssets<TAssetType>(this ResourceSystem resourceSystem, 
                                                                                 List<string> assetKeys,
                                                                                 IReferrer referrer,
                                                                                 OnResponse onResponse,
                                                                                 OnProgress onProgress = null, 
                                                                                 RequestPriority priority = RequestPriority.Medium,
                                                                                 ReferenceInfo forceReferenceInfo = null) where TAssetType : class
        {
            // onResponse is the untyped OnResponse; it is called once, after every asset has
            // loaded or failed.
            var resourceProvider = resourceSystem.GetResourceProvider<ManifestResourceProvider>();
            return resourceProvider.LoadAssets<TAssetType>(assetKeys, referrer, onResponse, onProgress, priority, forceReferenceInfo);
        }

        /// <summary>
        /// Use this helpert to unload in OnDestroy, if GameObject is destroyed without manually unloading
        /// </summary>
        /// <param name="resourceSystem">The ResourceSystem instance</param>
        /// <param name="assetKey">The asset key of the asset in Manifest</param>
        /// <param name="onResponse">The action will called after asset loaded or failed</param>
        /// <param name="onProgress">The action with percent of current progress</param>
        /// <param name="priority">The asset will load with this priority</param>
        /// <param name="forceReferenceInfo">Reference info for resource, by default will get from manifest (use your own if need different load dependecies info from manifest, advanded using only)</param>
        /// <returns>Asset load request</returns>
        public static LoadAssetRequest<TAssetType> LoadAsset<TAssetType>(this ResourceSystem resourceSystem, 
                                                                         string assetKey, 
                                                                         GameObject referrer,
                                                                         OnResponse<TAssetType> onResponse,
                                                                         OnProgress onProgress = null,
                                                                         RequestPriority priority = RequestPriority.Medium,
                                                                         ReferenceInfo forceReferenceInfo = null) where TAssetType : class
        {
            var resourceProvider = resourceSystem.GetResourceProvider<ManifestResourceProvider>();
            // Wraps the GameObject in a GameObjectReferrer so the reference is tied to that
            // object's lifetime.
            return resourceProvider.LoadAsset(assetKey,
                                              GameObjectReferrer.Create(referrer),
                                              onResponse,
                                              onProgress,
                                              priority,
                                              forceReferenceInfo);
        }
        
        /// <summary>
        /// Use this helpert to unload in OnDestroy, if GameObject is destroyed without manually unloading
        /// </summary>
        /// <param name="resourceSystem">The ResourceSystem instance</param>
        /// <param name="assetKeys">The keys from Manifest of assets</param>
        /// <param name="onResponse">The action will called after every asset loaded or failed</param>
        /// <param name="onProgress">The action with percent of current progress</param>
        /// <param name="priority">The assets will load with this priority</param>
        /// <param name="forceReferenceInfo">Reference info for resource, by default will get from manifest (use your own if need different load dependecies info from manifest, advanded using only)</param>
        /// <returns>Asset load requests</returns>
        public static List<LoadAssetRequest<TAssetType>> LoadAssets<TAssetType>(this ResourceSystem resourceSystem, 
                                                                                List<string> assetKeys,
                                                                                GameObject referrer,
                                                                                OnResponse onResponse,
                                                                                OnProgress onProgress = null,
                                                                                RequestPriority priority = RequestPriority.Medium,
                                                                                ReferenceInfo forceReferenceInfo = null) where TAssetType : class
        {
            var resourceProvider = resourceSystem.GetResourceProvider<ManifestResourceProvider>();
            // Every key in the batch shares the single referrer created here.
            return resourceProvider.LoadAssets<TAssetType>(assetKeys,
                                                           GameObjectReferrer.Create(referrer),
                                                           onResponse,
                                                           onProgress,
                                                           priority,
                                                           forceReferenceInfo);
        }

        /// <summary>
        /// loadToMemory defaults to false; this loads bundles directly, with no referrer and no
        /// asset keys.
        /// </summary>
        public static LoadBundlesRequest LoadBundles(this ResourceSystem resourceSystem,
                                                     List<BundleInfo> bundleInfos,
                                                     OnResponse onResponse,
                                                     OnProgress onProgress = null,
                                                     bool loadToMemory = false,
                                                     RequestPriority priority = RequestPriority.Medium)
        {
            var resourceProvider = resourceSystem.GetResourceProvider<ManifestResourceProvider>();
            return resourceProvider.LoadBundles(bundleInfos, onResponse, onProgress, loadToMemory, priority);
        }
        
        /// <summary>
        /// Loads the bundles the given assets need without taking an asset reference, so there is
        /// no referrer to unload with.
        /// </summary>
        public static LoadBundlesRequest PreLoadAssets(this ResourceSystem resourceSystem, 
                                                       List<string> assetKeys,
                                                       OnResponse onResponse,
                                                       OnProgress onProgress = null,
                                                       RequestPriority priority = RequestPriority.Medium)
        {
            var resourceProvider = resourceSystem.GetResourceProvider<ManifestResourceProvider>();
            return resourceProvider.PreLoadAssets(assetKeys, 
                                                  onResponse, 
                                                  onProgress, 
                                                  priority);
        }

        /// <summary>
        /// Load scene by key from manifest
        /// </summary>
        /// <param name="resourceSystem">The ResourceSystem instance</param>
        /// <param name="sceneKey">The scene key in manifest</param>
        /// <param name="onResponse">The action will called after scene loaded or failed</param>
        /// <param name="onProgress">The action with percent of current progress</param>
        /// <param name="loadSceneMode">Load scene mode, Single or Additive</param>
        /// <param name="priority">The scene will load with this priority</param>
        /// <returns>Load scene request</returns>
        public static LoadSceneRequest LoadScene(this ResourceSystem resourceSystem,
                                                 string sceneKey,
                                                 IReferrer referrer,
                                                 OnResponse onResponse,
                                                 OnProgress onProgress = null,
                                                 LoadSceneMode loadSceneMode = LoadSceneMode.Single,
                                                 RequestPriority priority = RequestPriority.Medium)
        {
            var resourceProvider = resourceSystem.GetResourceProvider<ManifestResourceProvider>();
            // LoadSceneMode.Single is the default; Additive must be requested explicitly.
            return resourceProvider.LoadScene(sceneKey, referrer, onResponse, onProgress, loadSceneMode, priority);
        }
        
        public static LoadSceneRequest LoadScene(this ResourceSystem resourceSystem,
                                                 string sceneKey,
                                                 GameObject referrer,
                                                 OnResponse onResponse,
                                                 OnProgress onProgress = null,
                                                 LoadSceneMode loadSceneMode = LoadSceneMode.Single,
                                                 RequestPriority priority = RequestPriority.Medium)
        {
            var resourceProvider = resourceSystem.GetResourceProvider<ManifestResourceProvider>();
            // The scene reference is tied to the GameObject through a GameObjectReferrer.
            return resourceProvider.LoadScene(sceneKey, GameObjectReferrer.Create(referrer), onResponse, onProgress, loadSceneMode, priority);
        }

        /// <summary>
        /// Unload asset by referrer and asset key, UnloadImmediate will use asset cache prefs
        /// </summary>
        /// <param name="resourceSystem">The ResourceSystem instance</param>
        /// <param name="assetKey">The asset key of asset in manifest</param>
        /// <param name="referrer">You need to specify the same referrer as in load asset request</param>
        public static void Unload(this ResourceSystem resourceSystem, string assetKey, IReferrer referrer)
        {
            var resourceProvider = resourceSystem.GetResourceProvider<ManifestResourceProvider>();
            // The referrer must match the one used to load, otherwise the reference held by the
            // load is not released.
            resourceProvider.Unload(assetKey, referrer);
        }

        /// <summary>
        /// Overload for callers that loaded with a forced ReferenceInfo rather than a referrer.
        /// </summary>
        public static void Unload(this ResourceSystem resourceSystem, string assetKey, ReferenceInfo referenceInfo)
        {
            var resourceProvider = resourceSystem.GetResourceProvider<ManifestResourceProvider>();
            resourceProvider.Unload(assetKey, referenceInfo);
        }

        /// <summary>
        /// Unload asset by referrer and asset key and all dependecies, UnloadImmediate will use asset cache prefs
        /// </summary>
        /// <param name="resourceSystem">The ResourceSystem instance</param>
        /// <param name="assetKey">The asset key of asset in manifest</param>
        /// <param name="referrer">You need to specify the same referrer as in load asset request</param>
        public static void UnloadWithDependencies(this ResourceSystem resourceSystem, string assetKey, IReferrer referrer)
        {
            var resourceProvider = resourceSystem.GetResourceProvider<ManifestResourceProvider>();
            // Also releases the dependencies resolved for this asset, not just the asset itself.
            resourceProvider.UnloadWithDependencies(assetKey, referrer);
        }

        public static void UnloadWithDependencies(this ResourceSystem resourceSystem, string assetKey, ReferenceInfo referenceInfo)
        {
            var resourceProvider = resourceSystem.GetResourceProvider<ManifestResourceProvider>();
            resourceProvider.UnloadWithDependencies(assetKey, referenceInfo);
        }

        /// <summary>
        /// Unload assets by reference info and asset keys, UnloadImmediate will use asset cache prefs
        /// </summary>
        /// <param name="assetKeys">List of asset keys</param>
        /// <param name="referenceInfo">You need to specify the same reference info for every key in load asset request</param>
        public static void Unload(this ResourceSystem resourceSystem, List<string> assetKeys, ReferenceInfo referenceInfo)
        {
            var resourceProvider = resourceSystem.GetResourceProvider<ManifestResourceProvider>();
            // The same ReferenceInfo is applied to every key, so keys loaded with different
            // reference info need separate calls.
            resourceProvider.Unload(assetKeys, referenceInfo);
        }
        
        /// <summary>
        /// Unload unused assets
        /// </summary>
        public static void UnloadUnused(this ResourceSystem resourceSystem)
        {
            var resourceProvider = resourceSystem.GetResourceProvider<ManifestResourceProvider>();
            resourceProvider.UnloadUnused();
        }

        public static void UnloadCurrentScene(this ResourceSystem resourceSystem)
        {
            var resourceProvider = resourceSystem.GetResourceProvider<ManifestResourceProvider>();
            resourceProvider.UnloadCurrentScene();
        }
    }
}
