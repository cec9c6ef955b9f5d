/*
 * Keeps loaded Unity assets in memory under lowercased keys, together with the references that
 * hold each one, and loads missing assets from their asset bundles. LoadAssets answers cached keys
 * at once. For every other key it either joins the request already loading that key or queues a
 * new request sorted by priority. ProcessQueue starts up to MaxActiveLoadings main-thread
 * coroutines, and each one drains the queue until it is empty. On completion the request leaves
 * the loading map and the asset enters the cache with the caller's reference. The unload methods
 * only remove dictionary entries and report the removed keys. Two locks are used: _cachedAssets
 * guards the cache, and _loadingQueue guards the queue, the map and the active count; wherever
 * both are held, the cache lock is taken first.
 */
using ZENRIVAN.Common.Responses;
using ZENRIVAN.Common.Unity;
using ZENRIVAN.ResourceSystem.Infrastructure;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ZENRIVAN.ResourceSystem.ResourceProviders.ManifestResourceProvider
{
    class AssetMemoryCache
    {
        /// <summary>
        /// Holds loaded assets keyed by lowercased key, and is also the lock object for the cache.
        /// </summary>
        private readonly Dictionary<string, CachedAssetInfo> _cachedAssets;
        /// <summary>
        /// Holds requests that are queued or loading, keyed by asset key, so a second caller for
        /// the same key subscribes to the existing request instead of loading the asset twice. An
        /// entry is removed on LoadComplete.
        /// </summary>
        private readonly Dictionary<string, AssetLoadingRequest> _loadingMap;

        /// <summary>
        /// Holds waiting requests, highest priority first. It is also the lock object for
        /// _loadingMap and _activeLoadings.
        /// </summary>
        private readonly List<AssetLoadingRequest> _loadingQueue;
        /// <summary>
        /// Counts the running loader coroutines. ProcessQueue raises it, and it drops only when a
        /// coroutine finds the queue empty.
        /// </summary>
        private int _activeLoadings;

        /// <summary>
        /// Checked only in ProcessQueue. With a value of zero or less, no loader ever starts and
        /// queued requests never complete.
        /// </summary>
        public int MaxActiveLoadings { get; set; }

        public AssetMemoryCache(int maxActiveLoadings)
        {
            MaxActiveLoadings = maxActiveLoadings;
            _cachedAssets = new Dictionary<string, CachedAssetInfo>();
            _loadingMap = new Dictionary<string, AssetLoadingRequest>();
            _loadingQueue = new List<AssetLoadingRequest>();
        }

        /// <summary>
        /// Reports only assets already cached. A key that is still loading gives false here;
        /// IsInUse covers that case.
        /// </summary>
        public bool Contains(string assetKey)
        {
            if (assetKey == null)
                throw new ArgumentNullException(nameof(assetKey));

            assetKey = assetKey.ToLower();

            lock (_cachedAssets)
                return _cachedAssets.ContainsKey(assetKey);
        }

        /// <summary>
        /// Never loads anything. On a hit it records the reference, which is skipped if the same
        /// reference is already present, and returns the asset. On a miss it throws, or returns
        /// null when throwException is false.
        /// </summary>
        public Object GetAsset(string assetKey, ReferenceInfo referenceInfo, bool throwException = true)
        {
            if (assetKey == null)
                throw new ArgumentNullException(nameof(assetKey));

            if (referenceInfo == null)
                throw new ArgumentNullException(nameof(referenceInfo));

            assetKey = assetKey.ToLower();

            lock (_cachedAssets)
            {
                CachedAssetInfo result = null;

                if (!_cachedAssets.TryGetValue(assetKey, out result))
                {
                    if (throwException)
                        throw new KeyNotFoundException($"Asset with key '{assetKey}' not found in cache, use load before");
                    return null;
                }

                result.AddReference(referenceInfo);

                return result.Asset;
            }
        }

        public void LoadAssets(Dictionary<string, AssetBundle> assetsToLoad, ReferenceInfo referenceInfo,
            OnProgress onProgress, OnResponse<Dictionary<string, Object>> onResponse,
            RequestPriority priority = RequestPriority.Medium)
        {
            // A null dictionary and an empty one both raise ArgumentNullException.
            if (assetsToLoad == null || assetsToLoad.Count == 0)
                throw new ArgumentNullException(nameof(assetsToLoad));

            if(referenceInfo == null)
                throw new ArgumentNullException(nameof(referenceInfo));

            var errorStringBuilder = new StringBuilder();
            var loadedAssets = new Dictionary<string, Object>();

            // Completion is detected by comparing the number of reported keys with this count, so
            // failed keys must be reported too.
            var assetsToLoadCount = assetsToLoad.Count;

            var assetsProgress = new Dictionary<string, float>();
            // Total progress is the mean over all requested keys, and unreported keys count as 0.
            // For example, with three keys reporting 1 and 0.5 and one silent, the total is (1 +
            // 0.5) / 3 = 0.5.
            Action<string, float> onAssetProgress = (assetKey, progress) =>
            {
                assetsProgress[assetKey] = progress;

                var totalProgress = assetsProgress.Sum(pair => pair.Value) / assetsToLoadCount;

                onProgress.Invoke(totalProgress);
            };

            Action<string, ObjectResponse<Object>> onAssetLoaded = (assetKey, response) =>
            {
                // A finished key counts as fully progressed whether it succeeded or failed.
                onAssetProgress(assetKey, 1);

                var asset = response.Object;

                if (response.HasErrors)
                {
                    errorStringBuilder.AppendLine($"Can't load asset '{assetKey}': {response.Error.Message}");
                }
                else
                {
                    lock (_cachedAssets)
                    {
                        // The key may already be cached if another caller's load of it finished
                        // first; in that case only this caller's reference is added.
                        if (!_cachedAssets.ContainsKey(assetKey))
                            _cachedAssets.Add(assetKey, new CachedAssetInfo(assetKey, asset, referenceInfo));
                        else
                            _cachedAssets[assetKey].AddReference(referenceInfo);
                    }
                }

                // Failures are added as well, so the count still reaches the total. The result
                // dictionary uses lowercased keys.
                loadedAssets.Add(assetKey, asset);
                // Fires once, after the last key. Any single error turns the whole batch into one
                // exception that lists every failed key.
                if (loadedAssets.Count == assetsToLoadCount)
                {
                    if (errorStringBuilder.Length == 0)
                        onResponse.Call(loadedAssets);
                    else
                        onResponse.Call(new Exception(errorStringBuilder.ToString()));
                }
            };

            // The loop runs under the cache lock, and loader completions also take this lock. So a
            // key cannot finish loading between the cache check below and the subscription to its
            // request.
            lock (_cachedAssets)
            {
                foreach (var asset in assetsToLoad)
                {
                    var assetKey = asset.Key.ToLower();
                    CachedAssetInfo cachedResult;
                    if (_cachedAssets.TryGetValue(assetKey, out cachedResult))
                    {
                        // Cached keys are answered synchronously, so onProgress and even
                        // onResponse can run before LoadAssets returns.
                        onAssetLoaded(assetKey, new ObjectResponse<Object>(cachedResult.Asset));
                    }
                    else
                    {
                        lock (_loadingQueue)
                        {
                            AssetLoadingRequest loadingRequest;
                            // An existing in-flight request is reused, and the bundle passed for
                            // this key is then ignored.
                            if (!_loadingMap.TryGetValue(assetKey, out loadingRequest))
                            {
                                var assetBundle = asset.Value;

                                loadingRequest = new AssetLoadingRequest(assetKey, assetBundle) { Priority = priority };
                                EnqueueLoadingRequest(loadingRequest);
                            }

                            // The queue is sorted only inside EnqueueLoadingRequest, so a changed
                            // priority affects position only when a later enqueue sorts the list
                            // again.
                            loadingRequest.Priority = priority;
                            // Each caller subscribes its own handlers, so every caller of a shared
                            // request is notified separately.
                            loadingRequest.ProgressChanged += progress => onAssetProgress.Invoke(assetKey, progress);
                            loadingRequest.LoadComplete += response => onAssetLoaded.Invoke(assetKey, response);
                        }
                        
                        // Called once per uncached key, but it starts a new loader only while
                        // fewer than MaxActiveLoadings are running.
                        ProcessQueue();
                    }
                }
            }
        }

        /// <summary>
        /// True while the asset is cached or still loading.
        /// </summary>
        public bool IsInUse(string assetKey)
        {
            if (assetKey == null)
                throw new ArgumentNullException(nameof(assetKey));

            assetKey = assetKey.ToLower();

            lock (_cachedAssets)
            {
                lock (_loadingQueue)
                    return _cachedAssets.ContainsKey(assetKey) || _loadingMap.ContainsKey(assetKey);
            }
        }

        /// <returns>Returns list of unloaded assets keys</returns>
        public List<string> UnloadAssets(Func<CachedAssetInfo, bool> condition)
        {
            // Keys are collected before any removal, because removing from the dictionary while
            // its Values are being enumerated would throw.
            List<string> unloadedAssetKeys;
            lock (_cachedAssets)
            {
                unloadedAssetKeys = _cachedAssets.Values
                    .Where(condition)
                    .Select(info => info.Key)
                    .ToList();

                var unloadedAssetsCount = unloadedAssetKeys.Count;
                for(var i=0; i< unloadedAssetsCount; i++)
                {
                    var unloadedAssetKey = unloadedAssetKeys[i];
                    _cachedAssets.Remove(unloadedAssetKey);
                }
            }

            return unloadedAssetKeys;
        }

        /// <returns>Returns list of unloaded assets keys</returns>
        public List<string> UnloadUnusedAssets()
        {
            // An asset counts as free when it has no references, or when every referrer is null or
            // disposed (see CachedAssetInfo.IsFree).
            var unloadedAssetKeys = new List<string>();
            lock (_cachedAssets)
            {
                foreach (var cachedAsset in _cachedAssets.Values)
                {
                    if (cachedAsset.IsFree())
                        unloadedAssetKeys.Add(cachedAsset.Key);
                }

                var unloadedAssetCount = unloadedAssetKeys.Count;
                for(var i=0; i< unloadedAssetCount; i++)
                {
                    var unloadedAssetKey = unloadedAssetKeys[i];
                    _cachedAssets.Remove(unloadedAssetKey);
                }
            }

            return unloadedAssetKeys;
        }

        /// <summary>
        /// Unload asset from cache by key. Removes the reference and unloads the asset if it is no longer referenced.
        /// </summary>
        /// <param name="assetKey">Key specified in manifest</param>
        /// <returns>Returns true if the asset was unloaded</returns>
        public bool UnloadAsset(string assetKey, ReferenceInfo referenceInfo = null)
        {
            if (assetKey == null)
                throw new ArgumentNullException(nameof(assetKey));

            assetKey = assetKey.ToLower();

            lock (_cachedAssets)
            {
                CachedAssetInfo cachedAssetInfo = null;

                if (!_cachedAssets.TryGetValue(assetKey, out cachedAssetInfo))
                    return false;

                // With a reference given, only matching references are removed, and the entry
                // stays while other live references remain. With none given, the entry is removed
                // unconditionally.
                if (referenceInfo != null)
                    cachedAssetInfo.RemoveReference(referenceInfo);

                // For example, if an asset is held by A and B and A's reference is passed, B still
                // holds it, so the method returns false and the asset stays cached.
                var freeAsset = referenceInfo == null || cachedAssetInfo.IsFree();

                if (freeAsset)
                {
                    _cachedAssets.Remove(assetKey);
                }

                return freeAsset;
            }
        }

        #region Memory to cache loading

        /// <summary>
        /// Each call starts at most one coroutine. With a limit of 2 and five uncached keys, the
        /// first two calls start loaders, the other three return, and the two loaders then drain
        /// all five requests.
        /// </summary>
        private void ProcessQueue()
        {
            lock (_loadingQueue)
            {
                if (_activeLoadings >= MaxActiveLoadings)
                    return;

                _activeLoadings++;
                SingletonBehavior<CoroutineManager>.Instance
                    .StartCoroutineInMainThread(LoadQueuedAssetsCoroutine());
            }
        }

        /// <summary>
        /// Runs while LoadAssets holds _loadingQueue and has already checked the map, so the Add
        /// cannot meet a duplicate key.
        /// </summary>
        private void EnqueueLoadingRequest(AssetLoadingRequest loadingRequest)
        {
            _loadingMap.Add(loadingRequest.AssetKey, loadingRequest);
            _loadingQueue.Add(loadingRequest);

            // Sorted in descending priority order, and DequeueLoadingRequest takes index 0, so the
            // highest priority is loaded first.
            _loadingQueue.Sort(CompareAssetLoadingRequests);

            // Subscribed before any caller's handlers, so when the load completes the key leaves
            // the loading map before those handlers add the asset to the cache.
            loadingRequest.LoadComplete += response =>
            {
                lock (_loadingQueue)
                    _loadingMap.Remove(loadingRequest.AssetKey);
            };
        }

        private AssetLoadingRequest DequeueLoadingRequest()
        {
            lock (_loadingQueue)
            {
                // The slot is released only when the queue is found empty, under the same lock, so
                // an item queued right after finds the slot free and ProcessQueue starts a loader.
                if (_loadingQueue.Count == 0)
                {
                    _activeLoadings--;
                    return null;
                }

                // Index 0 holds the highest priority. List.Sort is not stable, so requests with
                // equal priority have no fixed order.
                var result = _loadingQueue[0];
                _loadingQueue.RemoveAt(0);
                return result;
            }
        }

        /// <summary>
        /// Loads one asset at a time, yielding every frame while Unity loads it and once more
        /// between assets. The coroutine ends when the queue is empty, and that is also when its
        /// slot is released.
        /// </summary>
        private IEnumerator LoadQueuedAssetsCoroutine()
        {
            while (true)
            {
                var queuedItem = DequeueLoadingRequest();
                if (queuedItem == null)
                    break;

                var assetKey = queuedItem.AssetKey;
                var assetBundle = queuedItem.AssetBundle;

                AssetBundleRequest loadRequest;
                try
                {
                    // If the call throws, the failure goes to every subscriber of the request and
                    // the loop moves straight on to the next item without yielding.
                    loadRequest = assetBundle.LoadAssetAsync(assetKey);
                }
                catch (Exception exception)
                {
                    // The cache is locked before the queue, in the order LoadAssets takes them.
                    lock (_cachedAssets) lock (_loadingQueue)
                    {
                        queuedItem.OnLoadComplete(new ObjectResponse<Object>(exception));
                        continue;
                    }
                }
                
                // Progress is reported every frame until the load is done. The final value of 1
                // comes from LoadAssets' completion handler.
                while (!loadRequest.isDone)
                {
                    queuedItem.OnProgressChanged(loadRequest.progress);
                    yield return null;
                }

                // Both locks are held so that removing the request from the map and adding the
                // asset to the cache happen as one step relative to LoadAssets.
                lock (_cachedAssets) lock (_loadingQueue)
                {
                    var asset = loadRequest.asset;
                    // Unity returns a null asset when the bundle has nothing under that name. This
                    // is reported as an error rather than cached.
                    if (asset == null)
                    { 
                        var exception = new Exception($"'{assetKey}' can't be loaded from bundle '{assetBundle.name}'.");
                        queuedItem.OnLoadComplete(new ObjectResponse<Object>(exception));
                    }
                    else
                        queuedItem.OnLoadComplete(new ObjectResponse<Object>(asset));
                }

                yield return null;
            }
        }

        /// <summary>
        /// The arguments are swapped to give descending order: a higher priority sorts ahead of a
        /// lower one.
        /// </summary>
        private static int CompareAssetLoadingRequests(AssetLoadingRequest request1, AssetLoadingRequest request2)
        {
            return request2.Priority.CompareTo(request1.Priority);
        }

        #endregion
    }
}
