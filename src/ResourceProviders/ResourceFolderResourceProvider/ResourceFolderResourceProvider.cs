/*
 * Loads assets from Unity Resources folders using a JSON manifest that maps asset keys to resource
 * paths. Initialize must run before any load, because every lookup reads the manifest dictionary.
 * Incoming keys are lowercased before lookup, so only lowercase manifest keys can match. LoadAsset
 * builds a request and hands it to the ResourceSystem queue; when the worker processes it, a
 * main-thread coroutine runs Resources.LoadAsync and completes the request. LoadAssets validates
 * every key first, then issues one LoadAsset per key and combines their progress and results.
 */
using ZENRIVAN.Common;
using ZENRIVAN.Common.Responses;
using ZENRIVAN.Common.Unity;
using ZENRIVAN.ResourceSystem.Common;
using ZENRIVAN.ResourceSystem.Infrastructure;
using ZENRIVAN.ResourceSystem.ResourceProviders.ManifestResourceProvider.Infrastructure;
using ZENRIVAN.ResourceSystem.ResourceProviders.ManifestResourceProvider.Requests;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ZENRIVAN.ResourceSystem.ResourceProviders.ResourceFolderResourceProvider
{
    public class ResourceFolderResourceProvider : ResourceProvider
    {
        /// <summary>
        /// This is a relative path, which File resolves against the process working directory.
        /// </summary>
        public const string DefaultManifestPath = "Assets/Resources/resourceFolderManifest.json";

        /// <summary>
        /// Stays null until Initialize runs; each Initialize call replaces the whole map.
        /// </summary>
        private Dictionary<string, string> _resourcePaths;

        public void Initialize(ISerializer serializer, string manifestPath = DefaultManifestPath)
        {
            // A missing file throws at once. A deserialization failure is wrapped with the path,
            // and the original exception is kept as the inner one.
            if (!File.Exists(manifestPath))
                throw new FileNotFoundException("Resources manifest file not found", manifestPath);

            var content = File.ReadAllText(manifestPath, Encoding.UTF8);
            try
            {
                _resourcePaths = serializer.Deserialize<Dictionary<string, string>>(content);
            }
            catch (Exception exception)
            {
                throw new Exception($"Can't deserialize manifest at path '{manifestPath}': {exception.Message}", exception);
            }
        }

        public LoadAssetRequest<TAssetType> LoadAsset<TAssetType>(string assetKey,
            OnProgress onProgress,
            OnResponse<TAssetType> onResponse,
            RequestPriority priority = RequestPriority.Medium)
            where TAssetType : class
        {
            // An empty key is rejected the same way as a null key.
            if (string.IsNullOrEmpty(assetKey))
                throw new ArgumentNullException(nameof(assetKey));

            assetKey = assetKey.ToLower();

            // An unknown key fails before any request is queued.
            if (!_resourcePaths.ContainsKey(assetKey))
                throw new KeyNotFoundException(nameof(assetKey));

            var request = new LoadAssetRequest<TAssetType>(assetKey, null, onResponse, onProgress, priority);
            // The action runs on the ResourceSystem worker thread and only starts the coroutine,
            // because Resources calls belong on Unity's main thread.
            request.ProcessAction = () =>
            {
                SingletonBehavior<CoroutineManager>.Instance.StartCoroutineInMainThread(LoadAsset(request));
            };

            // The request waits until the system has a free slot under MaxRequestsCount. The
            // method returns without waiting.
            ResourceSystem.AddRequest(request);

            return request;
        }

        public List<LoadAssetRequest<TAssetType>> LoadAssets<TAssetType>(List<string> assetKeys,
            OnProgress onProgress,
            OnResponse onResponse,
            RequestPriority priority = RequestPriority.Medium)
            where TAssetType : class
        {
            // Every key is checked before anything is queued, so a bad key means no loads start at
            // all.
            CheckAssetKeys(assetKeys);

            var assetsCount = assetKeys.Count;

            var requests = new List<LoadAssetRequest<TAssetType>>(assetsCount);

            var loadedAssets = new List<string>(assetsCount);

            var assetsProgress = new float[assetsCount];
            // Progress is averaged by index. For example, with four keys at 1, 1, 0.5 and 0, the
            // total is 2.5 / 4 = 0.625.
            Action<int, float> onAssetProgress = (index, progress) =>
            {
                assetsProgress[index] = progress;

                var totalProgress = assetsProgress.Sum() / assetsCount;

                onProgress.Invoke(totalProgress);
            };

            var failedAssets = new List<string>();

            // onResponse fires once, after every key has reported. It carries no payload on
            // success, and on failure an exception naming each failed key.
            Action<string, bool> onAssetLoad = (assetKey, success) =>
            {
                if (!success)
                    failedAssets.Add(assetKey);

                loadedAssets.Add(assetKey);

                if (loadedAssets.Count != assetsCount)
                    return;

                if (failedAssets.Count == 0)
                    onResponse.Call();
                else
                {
                    var error = $"Failed to load assets: {string.Join(", ", failedAssets)}";
                    onResponse.Call(new Exception(error));
                }
            };

            for (var i = 0; i < assetsCount; i++)
            {
                // A for-loop variable is shared by all closures created in the loop, so a copy is
                // needed to keep each key's index.
                var index = i;
                var assetKey = assetKeys[i];
                var loadRequest = LoadAsset<TAssetType>(assetKey,
                    progress => onAssetProgress.Invoke(index, progress),
                    response => onAssetLoad.Invoke(assetKey, response.Success),
                    priority);
                requests.Add(loadRequest);
            }

            return requests;
        }

        /// <summary>
        /// Unity's global call: it unloads every unreferenced asset in the application, not only
        /// the ones this provider loaded.
        /// </summary>
        public void UnloadUnusedAssets() => Resources.UnloadUnusedAssets();

        private IEnumerator LoadAsset<TAsset>(LoadAssetRequest<TAsset> request)
            where TAsset : class
        {
            // The key was lowercased and checked against the manifest in LoadAsset.
            var resourcePath = _resourcePaths[request.AssetKey];
            var resourceRequest = Resources.LoadAsync<Object>(resourcePath);

            while (!resourceRequest.isDone)
            {
                request.OnProgress(resourceRequest.progress);
                yield return null;
            }

            // A missing asset fails here. The request's own Complete takes the asset, or a component
            // of the requested type on a GameObject asset, and names both types when neither fits.
            var asset = resourceRequest.asset;
            if (asset == null)
                request.Complete(new Exception($"Can't load asset '{request.AssetKey}'"));
            else
                request.Complete(asset);
        }

        private void CheckAssetKeys(List<string> assetKeys)
        {
            // A null list and an empty list both raise ArgumentNullException.
            if (assetKeys == null || assetKeys.Count == 0)
                throw new ArgumentNullException(nameof(assetKeys));

            var assetKeysCount = assetKeys.Count;
            var notFoundKeys = new List<string>();
            for (var i = 0; i < assetKeysCount; i++)
            {
                var assetKey = assetKeys[i].ToLower();
                if (!_resourcePaths.ContainsKey(assetKey))
                    notFoundKeys.Add(assetKey);
            }
            
            // The error reports all missing keys at once, with a count. For example, "2 of 5
            // requested assets not found".
            if (notFoundKeys.Count > 0)
                throw new Exception($"{notFoundKeys.Count} of {assetKeysCount} requested assets not found in manifest:\n{string.Join(",", notFoundKeys)}");
        }
    }
}
