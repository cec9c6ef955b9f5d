/*
 * Loads asset bundles, single assets and scenes described by a resource manifest, and releases
 * them again per reference. Public load calls check their input, build a request whose
 * ProcessAction is bound to a private worker, and hand it to ResourceSystem; an asset already in
 * the memory cache completes at once instead. Workers ask the manifest for each asset's
 * dependencies and containing bundles, load or download those bundles, then fill AssetMemoryCache.
 * Unloading drops one reference in the cache and then unloads any affected bundle whose assets are
 * no longer in use. The asset, preload and scene paths read the manifest, so Initialize has to run
 * before them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZENRIVAN.Common.Unity;
using ZENRIVAN.ResourceSystem.Infrastructure;
using UnityEngine.Assertions;
using UnityEngine;
using ZENRIVAN.Common;
using ZENRIVAN.Common.Responses;
using ZENRIVAN.ResourceSystem.Common;
using UnityEngine.SceneManagement;

using ZENRIVAN.ResourceSystem.ResourceProviders.ManifestResourceProvider.Requests;
using ZENRIVAN.ResourceSystem.ResourceProviders.ManifestResourceProvider.Infrastructure;
namespace ZENRIVAN.ResourceSystem.ResourceProviders.ManifestResourceProvider
{
    public class ManifestResourceProvider : ResourceProvider
    {
        /// <summary>
        /// Built on _resourceLoader in the constructor, so bundle loads and plain downloads go
        /// through the same loader instance.
        /// </summary>
        private readonly BundleLoader _bundleLoader;
        private readonly ResourceLoader _resourceLoader;
        /// <summary>
        /// Holds loaded assets against reference infos; MaxAssetsLoadingsCount reads and writes its
        /// limit on active loadings.
        /// </summary>
        private readonly AssetMemoryCache _assetMemoryCache;
        /// <summary>
        /// Used whenever a caller passes no progress callback, so workers can call OnProgress
        /// without null checks.
        /// </summary>
        private readonly OnProgress _progressDummy = (progress) => { };
        
        public ResourceSystemManifest Manifest { get; private set; }
        public int MaxAssetsLoadingsCount {
            get => _assetMemoryCache.MaxActiveLoadings;
            set => _assetMemoryCache.MaxActiveLoadings = value;
        }
        
        /// <summary>
        /// Tracks the open scene and its referrer; scene loading and UnloadCurrentScene read
        /// CurrentSceneName to decide what to release.
        /// </summary>
        private readonly SceneManager _sceneManager = new SceneManager();

        public ManifestResourceProvider(IFileLoader fileLoader,
            IFileCache fileCache,
            IFileCacheFileInfoProvider provider, 
            int maxAssetsLoadingsCount = 20)
        {
            _resourceLoader = new ResourceLoader(fileLoader, fileCache, provider);
            _bundleLoader = new BundleLoader(_resourceLoader);
            _assetMemoryCache = new AssetMemoryCache(maxAssetsLoadingsCount);
        }

        /// <summary>
        /// Only replaces the manifest reference; assets and bundles already loaded are left as they
        /// are.
        /// </summary>
        public void Initialize(ResourceSystemManifest manifest) => Manifest = manifest;
        /// <summary>
        /// Called by LoadAsset before it looks anything up in the manifest.
        /// </summary>
        private void CheckManifest()
        {
            if (Manifest == null)
            {
                throw new Exception($"{nameof(ManifestResourceProvider)} is not initialized, use Initialize method before");
            }
        }

        #region Bundle

        public LoadBundlesRequest LoadBundles(List<BundleInfo> bundleInfos, 
            OnResponse onResponse, 
            OnProgress onProgress = null,
            bool loadToMemory = false,
            RequestPriority priority = RequestPriority.Medium)
        {
            // An empty list is rejected with the same ArgumentNullException as a null one.
            if (bundleInfos == null || bundleInfos.Count == 0)
            {
                throw new ArgumentNullException(nameof(bundleInfos));
            }

            var request = new LoadBundlesRequest(bundleInfos, onResponse, onProgress ?? _progressDummy, loadToMemory, priority);
            // The loading itself lives in ProcessAction, bound to the private worker below; this
            // method only builds and submits the request.
            request.ProcessAction = () => LoadBundles(request);
            ResourceSystem.AddRequest(request);
            return request;
        }

        public LoadBundlesRequest PreLoadAssets(List<string> assetKeys, 
            OnResponse onResponse, 
            OnProgress onProgress = null,
            RequestPriority priority = RequestPriority.Medium)
        {
            // Throws before any work if the list is empty or any key, lower-cased, is absent from
            // the manifest.
            CheckAssetKeys(assetKeys);
            var bundleInfos = new List<BundleInfo>();
            var assetsInfos = new List<AssetInfo>();
            
            for (int i = 0, n = assetKeys.Count; i < n; i++)
            {
                var assetKey = assetKeys[i];
                // Each key expands to the asset plus its dependencies, so shared dependencies
                // repeat until the Distinct below.
                var assets = Manifest.GetAssetWithDependencies(assetKey);
                assetsInfos.AddRange(assets);
            }
            assetsInfos = assetsInfos.Distinct().ToList();
            
            for (int i = 0, n = assetsInfos.Count; i < n; i++)
            {
                var assetInfo = assetsInfos[i];
                var bundle = Manifest.GetBundleByAssetName(assetInfo.Name);
                bundleInfos.Add(bundle);
            }
            // Example: keys a and b both depending on c give a, c, b, c, reduced to a, c, b; if a
            // and c live in one bundle, that bundle is requested once.
            bundleInfos = bundleInfos.Distinct().ToList();
            
            // Preloading passes loadToMemory false, so the bundles are only downloaded through
            // ResourceLoader and nothing enters the asset cache.
            return LoadBundles(bundleInfos, onResponse, onProgress, false, priority);
        }

        /// <summary>
        /// Worker for LoadBundles: completes the request with the loader's error if the response
        /// has one, otherwise with success.
        /// </summary>
        private void LoadBundles(LoadBundlesRequest request)
        {
            var bundleInfos = request.BundleInfos;

            OnResponse onResponse = response =>
            {
                if (response.HasErrors)
                {
                    request.Complete(response.Error);
                    return;
                }
                    
                request.Complete();
            };
            
            // The BundleLoader path loads the bundles themselves; scene loading relies on this to
            // get its scene bundle in place.
            if (request.LoadToMemory)
            {
                _bundleLoader.LoadBundles(bundleInfos, request.OnProgress, response => {
                    onResponse(response);
                });
            }
            else
            {
                // DownloadContents takes LoadableContent, so each BundleInfo is copied into a list
                // of the base type.
                var contents = new List<LoadableContent>();
                for (int i = 0, n = bundleInfos.Count; i < n; i++)
                {
                    var bundleInfo = bundleInfos[i];
                    contents.Add(bundleInfo);
                }
                
                _resourceLoader.DownloadContents(contents, request.OnProgress, onResponse);
            }
        }
        
        #endregion
        
        #region Asset

        /// <summary>
        /// Checks and normalises the key, then either completes from the memory cache or queues a
        /// request whose worker loads the asset's bundles and then the asset.
        /// </summary>
        public LoadAssetRequest<TAssetType> LoadAsset<TAssetType>(string assetKey,
            IReferrer referrer,
            OnResponse<TAssetType> onResponse,
            OnProgress onProgress = null,
            RequestPriority priority = RequestPriority.Medium,
            ReferenceInfo forceReferenceInfo = null) where TAssetType : class
        {
            // A forced reference overrides the referrer argument, so that argument may be null
            // when forceReferenceInfo is set.
            if (forceReferenceInfo != null)
                referrer = forceReferenceInfo.Referrer;

            if (string.IsNullOrEmpty(assetKey))
                throw new ArgumentNullException(nameof(assetKey));
            
            if (referrer == null || referrer.IsDisposed())
                throw new ArgumentNullException(nameof(referrer));
            
            // The manifest lookup, the cache and the reference all use the lower-cased key, so
            // "UI/Button" and "ui/button" name the same asset.
            assetKey = assetKey.ToLower();
            CheckManifest();
            
            if (!Manifest.AssetInfos.ContainsKey(assetKey))
                throw new KeyNotFoundException(nameof(assetKey));

            // The caller's handler runs through CoroutineManager.Dispatch, and an exception from
            // it is logged with the asset key instead of escaping into the code that completed the
            // request.
            OnResponse<TAssetType> onAssetLoaded = response =>
            {
                CoroutineManager.Instance.Dispatch(() =>
                {
                    try
                    {
                        onResponse(response);
                    }
                    catch (Exception e)
                    {
                        Debug.LogError($"Error in response handler for requested asset '{assetKey}' : {e.Message}\n{e.StackTrace}");
                    }
                });
            };

            var referenceInfo = forceReferenceInfo ?? new ReferenceInfo(referrer, assetKey);
            var request = new LoadAssetRequest<TAssetType>(assetKey, referenceInfo, onAssetLoaded, onProgress ?? _progressDummy, priority);
            request.ProcessAction = () => LoadAsset(request);

            // On a cache hit the request is completed before it is returned and never reaches
            // ResourceSystem; the handler still runs through Dispatch.
            bool isInCache = _assetMemoryCache.Contains(assetKey);
            if (isInCache)
            {
                var asset = _assetMemoryCache.GetAsset(assetKey, referenceInfo, true);
                request.Complete(asset);
            }
            else
            {
                ResourceSystem.AddRequest(request);   
            }
            
            return request;
        }

        /// <summary>
        /// Starts one LoadAsset per key and joins them: progress is the mean of the per-asset
        /// values, and onResponse is called once, when as many responses as keys have arrived, with
        /// an error naming any failed keys.
        /// </summary>
        public List<LoadAssetRequest<TAssetType>> LoadAssets<TAssetType>(List<string> assetKeys, 
            IReferrer referrer, 
            OnResponse onResponse, 
            OnProgress onProgress = null, 
            RequestPriority priority = RequestPriority.Medium,
            ReferenceInfo forceReferenceInfo = null) where TAssetType : class
        {
            if (forceReferenceInfo != null)
                referrer = forceReferenceInfo.Referrer;
            
            // A disposed referrer is not checked here; the first LoadAsset call below throws for
            // it.
            if (referrer == null)
                throw new ArgumentNullException(nameof(referrer));
            CheckAssetKeys(assetKeys);

            var assetsCount = assetKeys.Count;
            var requests = new List<LoadAssetRequest<TAssetType>>(assetsCount);
            var loadedAssets = new List<string>(assetsCount);
            // One slot per key, so a key listed twice gets two slots and is counted twice toward
            // completion.
            var assetsProgress = new float[assetsCount];
            Action<int, float> onAssetProgress = (index, progress) =>
            {
                if (onProgress == null)
                    return;
                
                assetsProgress[index] = progress;
                // Example: three assets at 1, 0.5 and 0 report 1.5 / 3 = 0.5.
                var loadingProgress = assetsProgress.Sum() / assetsCount;
                onProgress(loadingProgress);
            };

            var failedAssets = new List<string>();
            Action<string, bool> onAssetLoad = (assetKey, success) =>
            {
                if (!success)
                    failedAssets.Add(assetKey);

                // Failed assets are counted as well, so a failure still moves the total toward
                // assetsCount and the final callback fires.
                loadedAssets.Add(assetKey);
                if (loadedAssets.Count == assetsCount)
                {
                    if (failedAssets.Count == 0)
                    {
                        onResponse.Call();
                    }
                    else
                    {
                        var errorMessage = $"Failed to load assets: {string.Join(", ", failedAssets.ToArray())}";
                        onResponse.Call(new Exception(errorMessage));
                    }
                }
            };

            for (int i = 0; i < assetsCount; i++)
            {
                // The loop variable is copied so each progress closure writes its own slot rather
                // than the final value of i.
                var index = i;
                var assetKey = assetKeys[i];
                LoadAssetRequest<TAssetType> request = LoadAsset<TAssetType>(assetKey, referrer, response =>
                {
                    onAssetLoad(assetKey, response.Success);
                }, progress =>
                {
                    onAssetProgress(index, progress);
                }, priority, forceReferenceInfo);
                
                // With forceReferenceInfo set, every request shares that one reference instead of
                // a per-asset one.
                requests.Add(request);
            }

            return requests;
        }

        /// <summary>
        /// Worker for a queued asset request: loads the bundles of the asset and all its
        /// dependencies, has the cache load all those assets, and completes with the requested one.
        /// </summary>
        private void LoadAsset<TAssetType>(LoadAssetRequest<TAssetType> request) where TAssetType : class
        {
            var assetKey = request.AssetKey;

            var assetsToLoad = Manifest.GetAssetWithDependencies(assetKey);
            var bundles = new List<BundleInfo>();
            foreach (var assetInfo in assetsToLoad)
            {
                var bundle = Manifest.GetBundleByAssetName(assetInfo.Name);
                bundles.Add(bundle);
            }
            bundles = bundles.Distinct().ToList();

            OnResponse<Dictionary<BundleInfo, AssetBundle>> onBundlesLoaded = response =>
            {
                if (response.HasErrors)
                {
                    request.Complete(response.Error);
                    return;
                }
                    
                var assets = new Dictionary<string, AssetBundle>();
                var bundleLoadResponses = response.Object;
                // Every asset, dependencies included, is paired with its loaded bundle, looked up
                // in the response by BundleInfo.
                foreach (var assetInfo in assetsToLoad)
                {
                    var bundle = Manifest.GetBundleByAssetName(assetInfo.Name);
                    assets.Add(assetInfo.Name, bundleLoadResponses[bundle]);
                }
                
                // All of these assets are loaded under the requesting reference and at the
                // request's priority.
                _assetMemoryCache.LoadAssets(assets, request.ReferenceInfo, progress =>
                {
                    request.OnProgress(0.5f + 0.5f * progress);
                }, assetsLoadResponse =>
                {
                    if (assetsLoadResponse.HasErrors)
                    {
                        request.Complete(assetsLoadResponse.Error);
                        return;
                    }

                    // Only the requested key is returned; its dependencies stay in the cache under
                    // the same reference.
                    var asset = assetsLoadResponse.Object[assetKey];
                    request.Complete(asset);
                }, request.Priority);
            };

            // Bundle loading fills progress 0 to 0.5 and asset loading 0.5 to 1; bundles at 0.6
            // report 0.3, assets at 0.4 report 0.7.
            _bundleLoader.LoadBundles(bundles, progress =>
            {
                request.OnProgress(progress / 2);
            }, onBundlesLoaded);
        }
        
        /// <summary>
        /// Example: keys A, b, c with only b in the manifest throw "2 of 3 requested assets not
        /// found in manifest" listing a,c.
        /// </summary>
        private void CheckAssetKeys(List<string> assetKeys)
        {
            if (assetKeys == null || assetKeys.Count == 0)
                throw new ArgumentNullException(nameof(assetKeys));
            
            var n = assetKeys.Count;
            var notFoundKeys = new List<string>();
            for (int i = 0; i < n; i++)
            {
                var assetKey = assetKeys[i].ToLower();
                if (!Manifest.AssetInfos.ContainsKey(assetKey))
                {
                    notFoundKeys.Add(assetKey);
                }
            }

            if (notFoundKeys.Count > 0)
            {
                throw new Exception($"{notFoundKeys.Count} of {n} requested assets not found in manifest:\n{string.Join(",", notFoundKeys.ToArray())}");
            }
        }
        
        public void Unload(string assetKey, IReferrer referrer)
        {
            var assetsToUnload = new List<string>();
            assetsToUnload.Add(assetKey);
            // The reference is keyed in lower case, as LoadAsset keys it.
            Unload(assetsToUnload, new ReferenceInfo(referrer, assetKey.ToLower()));
        }
        
        /// <summary>
        /// This overload passes the key as given, so it must already be in the lower case the cache
        /// uses.
        /// </summary>
        public void Unload(string assetKey, ReferenceInfo referenceInfo)
        {
            var assetsToUnload = new List<string>();
            assetsToUnload.Add(assetKey);
            Unload(assetsToUnload, referenceInfo);
        }
        
        public void UnloadWithDependencies(string assetKey, IReferrer referrer)
        {
            UnloadWithDependencies(assetKey, new ReferenceInfo(referrer, assetKey.ToLower()));
        }
        
        /// <summary>
        /// The manifest lookup lower-cases the key, but referenceInfo is used as given, so it has
        /// to be the reference the assets were loaded under.
        /// </summary>
        public void UnloadWithDependencies(string assetKey, ReferenceInfo referenceInfo)
        {
            var assetDependencies = Manifest.GetAssetWithDependencies(assetKey.ToLower()).Select(info => info.Name).ToList();
            Unload(assetDependencies, referenceInfo);
        }

        /// <summary>
        /// The filter is materialised with ToList so each UnloadAsset call runs exactly once,
        /// before bundles are checked.
        /// </summary>
        public void Unload(List<string> assetKeys, ReferenceInfo referenceInfo)
        {
            // Each listed asset releases this exact reference, and only the assets that nothing holds
            // any more leave memory. A different referrer's hold on the same asset is left alone.
            var unloadedAssets = assetKeys.Where(assetKey => _assetMemoryCache.UnloadAsset(assetKey, referenceInfo)).ToList();
            UnloadUnusedBundles(unloadedAssets);
        }

        /// <summary>
        /// Lets the cache drop whatever it reports as unused and sends the returned keys through
        /// the same bundle check as Unload.
        /// </summary>
        public void UnloadUnused()
        {
            var unloadedAssets = _assetMemoryCache.UnloadUnusedAssets();
            UnloadUnusedBundles(unloadedAssets);
        }
    
        /// <summary>
        /// A bundle is unloaded only when none of its assets is in use, so freeing one asset of a
        /// shared bundle keeps it loaded while a sibling is still held.
        /// </summary>
        private void UnloadUnusedBundles(List<string> unloadedAssets)
        {
            var containingBundles = new List<BundleInfo>();
            for(int i=0,n=unloadedAssets.Count;i<n;i++)
            {
                var assetKey = unloadedAssets[i];
                var bundleInfo = Manifest.GetBundleByAssetName(assetKey);
                containingBundles.Add(bundleInfo);
            }

            // With nothing freed there is nothing to check, and BundleLoader is not called.
            if (containingBundles.Count == 0)
                return;
            
            containingBundles = containingBundles.Distinct().ToList();

            var unusedBundles = containingBundles
                .Where(bundleInfo => bundleInfo.AssetInfos.All(assetKey => !_assetMemoryCache.IsInUse(assetKey))).ToList();
            _bundleLoader.UnloadBundles(unusedBundles);
        }
        #endregion

        #region Scene
        
        /// <summary>
        /// Checks the key against the manifest's scene table and queues the request; unlike asset
        /// keys, the scene key is not lower-cased.
        /// </summary>
        public LoadSceneRequest LoadScene(string sceneKey,
            IReferrer referrer,
            OnResponse onResponse,
            OnProgress onProgress = null, 
            LoadSceneMode loadSceneMode = LoadSceneMode.Single,
            RequestPriority priority = RequestPriority.Medium)
        {
            if (string.IsNullOrEmpty(sceneKey))
                throw new ArgumentNullException(nameof(sceneKey));

            if (referrer == null)
                throw new ArgumentNullException(nameof(referrer));

            if (!Manifest.SceneInfos.ContainsKey(sceneKey))
                throw new KeyNotFoundException(nameof(sceneKey));
            
            var request =
                new LoadSceneRequest(sceneKey, referrer, loadSceneMode, onResponse, onProgress ?? _progressDummy, priority);
            request.ProcessAction = () => LoadScene(request);
            ResourceSystem.AddRequest(request);
            return request;
        }

        /// <summary>
        /// Releases the current scene's dependencies under a reference rebuilt from the scene
        /// manager's referrer and scene name, then closes the scene; with no open scene it does
        /// nothing.
        /// </summary>
        public void UnloadCurrentScene()
        {
            if (string.IsNullOrEmpty(_sceneManager.CurrentSceneName))
                return;
            
            var currentSceneInfo = Manifest.SceneInfos[_sceneManager.CurrentSceneName];
            Unload(Manifest.GetSceneDependencies(currentSceneInfo).Select(info => info.Name).ToList(), new ReferenceInfo(_sceneManager.CurrentSceneReferrer, _sceneManager.CurrentSceneName));
            _sceneManager.UnloadCurrentScene();
        }

        /// <summary>
        /// Worker for a scene request. It loads dependencies (progress 0 to 0.5), then the scene
        /// bundle into memory at Critical priority (0.5 to 0.7), then the scene (0.7 to 1); any
        /// error completes the request and stops the chain.
        /// </summary>
        private void LoadScene(LoadSceneRequest loadSceneRequest)
        {
            var sceneKey = loadSceneRequest.SceneKey;
            var referrer = loadSceneRequest.Referrer;
            var sceneInfo = Manifest.SceneInfos[sceneKey];

            // If we want just to open one of multiple scenes, we should unload all previous scenes.
            var unloadPreviousScene = !string.IsNullOrEmpty(_sceneManager.CurrentSceneName);
            unloadPreviousScene &= loadSceneRequest.LoadSceneMode == LoadSceneMode.Single;
            
            // Every dependency of the new scene is held under this one reference, keyed by the
            // scene key.
            var referenceInfo = new ReferenceInfo(referrer, sceneKey);
            ReferenceInfo previousSceneReferenceInfo = null;
            List<string> unloadAfter = null;
            if (unloadPreviousScene)
            {
                var previousSceneKey = _sceneManager.CurrentSceneName;
                var previousSceneInfo = Manifest.SceneInfos[previousSceneKey];
                var previousSceneDependencies = Manifest.GetSceneDependencies(previousSceneInfo);
                var newSceneDependencies = Manifest.GetSceneDependencies(sceneInfo);
                previousSceneReferenceInfo = new ReferenceInfo(_sceneManager.CurrentSceneReferrer, _sceneManager.CurrentSceneName);

                // Dependencies both scenes share are released only after the new scene's
                // dependencies have loaded, so the new reference is in place before the old one
                // goes.
                unloadAfter = previousSceneDependencies
                    .Intersect(newSceneDependencies)
                    .Select(info => info.Name).ToList();
                
                // Dependencies the new scene does not use are released now. Example: old deps a, b
                // and new deps b, c give unloadNow a and unloadAfter b.
                var unloadNow = previousSceneDependencies
                    .Except(newSceneDependencies)
                    .Select(info => info.Name).ToList();
                
                // The previous scene is closed before its exclusive assets are released.
                _sceneManager.UnloadCurrentScene();
                Unload(unloadNow, previousSceneReferenceInfo);
            }

            OnResponse onSceneLoaded = response =>
            {
                if (response.HasErrors)
                {
                    loadSceneRequest.Complete(response.Error);
                    return;
                }
                    
                loadSceneRequest.Complete();
            };
            
            OnResponse onSceneBundleLoaded = response =>
            {
                if (response.HasErrors)
                {
                    loadSceneRequest.Complete(response.Error);
                    return;
                }

                // Example: scene bundle progress 0.5 reports 0.6, and scene progress 0.5 reports
                // 0.85.
                _sceneManager.LoadScene(sceneInfo.Name, referrer, progress =>
                {
                    loadSceneRequest.OnProgress(0.7f + 0.3f * progress);
                }, onSceneLoaded, loadSceneRequest.LoadSceneMode);
            };
            
            OnResponse onSceneDepsLoaded = response =>
            {
                if (response.HasErrors)
                {
                    loadSceneRequest.Complete(response.Error);
                    return;
                }

                if (unloadPreviousScene)
                {
                    Unload(unloadAfter, previousSceneReferenceInfo);
                }
					
                // The scene's own bundle is found by using the scene key as an asset name.
                var bundleInfo = Manifest.GetBundleByAssetName(sceneKey);
                var bundles = new List<BundleInfo> {bundleInfo};
				
                LoadBundles(bundles, onSceneBundleLoaded, progress =>
                {
                    loadSceneRequest.OnProgress(0.5f + progress * 0.2f);
                }, true, RequestPriority.Critical);
            };

            if (sceneInfo.Dependencies.Count > 0)
            {
                // The forced referenceInfo makes LoadAssets hold each dependency under the scene's
                // reference; its progress is halved into the first stage.
                LoadAssets<object>(
                    sceneInfo.Dependencies,
                    loadSceneRequest.Referrer, 
                    onSceneDepsLoaded, 
                    progress => { loadSceneRequest.OnProgress(progress / 2); }, 
                    RequestPriority.Critical, 
                    referenceInfo);
            }
            else
            {
                // With no dependencies the chain continues straight to the bundle stage with a
                // fresh SimpleResponse.
                onSceneDepsLoaded(new SimpleResponse());
            }
        }
        #endregion
    }
}
