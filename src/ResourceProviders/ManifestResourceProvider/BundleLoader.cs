/*
 * Loads a list of asset bundles through the resource loader and answers once for the whole list,
 * keeping successfully loaded bundles in a cache that later calls reuse. Per-bundle progress is
 * averaged into one value, and answers are counted under a per-call lock. The cache is locked
 * around the fan-out and inside each load callback, so the cache lock is always taken before the
 * per-call one.
 */
using System;
using System.Collections.Generic;
using System.Text;

using ZENRIVAN.Common.Responses;
using ZENRIVAN.ResourceSystem.ResourceProviders.ManifestResourceProvider.Infrastructure;
using ZENRIVAN.ResourceSystem.Infrastructure;
using ZENRIVAN.ResourceSystem.Common;

using UnityEngine;



namespace ZENRIVAN.ResourceSystem.ResourceProviders.ManifestResourceProvider
{
  internal class BundleLoader
  {
    #region Private fields
    private readonly ResourceLoader _resourceLoader;
    /// <summary>
    /// Cache of bundles shared by all calls. It is written only on successful loads and emptied
    /// entry by entry by UnloadBundle.
    /// </summary>
    private readonly Dictionary<BundleInfo, AssetBundle> _bundles;
    #endregion



    #region .ctor

    public BundleLoader(ResourceLoader resourceLoader)
    {
      _resourceLoader = resourceLoader;
      _bundles = new Dictionary<BundleInfo, AssetBundle>();
    }

    #endregion



    public void LoadBundles(List<BundleInfo> bundleInfos, OnProgress onProgress, OnResponse<Dictionary<BundleInfo, AssetBundle>> onResponse)
    {
      int bundlesCount = bundleInfos.Count;
      StringBuilder errorStringBuilder = new StringBuilder();

      float[] bundlesProgress = new float[bundlesCount];
      var loadedBundles = new Dictionary<BundleInfo, AssetBundle>();

      // Bundle progress
      Action<int, float> onBundleLoadProgress = (index, bundleProgress) =>
      {
        float progress = 0;
        bundlesProgress[index] = bundleProgress;
        for (int i = 0; i < bundlesCount; i++)
          progress += bundlesProgress[i];

        // Averages over all bundles. With four bundles at 1, 0.5, 0 and 0, the reported progress
        // is 1.5 / 4 = 0.375.
        progress /= bundlesCount;
        onProgress(progress);
      };

      // Bundle loaded
      Action<int, ObjectResponse<AssetBundle>> onBundleLoaded = (index, bundleResponse) =>
      {
        lock (loadedBundles)
        {
          BundleInfo bundleInfo = bundleInfos[index];
          // Failed loads are added too, so the count below reaches the list size even when some
          // bundles fail; their errors are gathered into one exception.
          loadedBundles.Add(bundleInfo, bundleResponse.Object);

          if (bundleResponse.HasErrors)
            errorStringBuilder.AppendLine($"Can't load bundle '{bundleInfo.Name}': {bundleResponse.Error.Message}");

          if (loadedBundles.Count == bundlesCount)
          {
            if (errorStringBuilder.Length == 0)
              onResponse.Call(loadedBundles);
            else
              onResponse.Call(new Exception(errorStringBuilder.ToString()));
          }
        }
      };

      // An empty list answers at once, as no bundle is left to answer.
      if (bundlesCount == 0)
      {
        onResponse.Call(loadedBundles);
        return;
      }

      lock (_bundles)
      {
        for (int i = 0; i < bundlesCount; i++)
        {
          int index = i;
          BundleInfo bundleInfo = bundleInfos[index];
          if (_bundles.ContainsKey(bundleInfo))
          {
            // A cached bundle answers at once, inside the cache lock, so the whole response can
            // fire before this method returns.
            bundlesProgress[index] = 1;
            onBundleLoaded(index, new ObjectResponse<AssetBundle>(_bundles[bundleInfo]));
            continue;
          }

          // Bundles not in the cache are fetched in online mode.
          _resourceLoader.LoadBundle(bundleInfo, LoadMode.Online,
            (bundleProgress) =>
            {
              onBundleLoadProgress(index, bundleProgress);
            },
            (bundleResponse) =>
            {
              lock (_bundles)
              {
                if (bundleResponse.Success)
                  _bundles[bundleInfo] = bundleResponse.Object;

                onBundleLoaded(index, bundleResponse);
              }
            });
        }
      }
    }

    public void UnloadBundles(List<BundleInfo> bundleInfos)
    {
      for (int i = 0, count = bundleInfos.Count; i < count; i++)
      {
        BundleInfo bundleInfo = bundleInfos[i];
        UnloadBundle(bundleInfo);
      }
    }

    public void UnloadBundle(BundleInfo bundleInfo)
    {
      lock (_bundles)
      {
        if (!_bundles.TryGetValue(bundleInfo, out AssetBundle loadedBundle))
          return;

        // Unloading with true also destroys objects already loaded from the bundle.
        loadedBundle.Unload(true);
        _bundles.Remove(bundleInfo);
      }
    }
  }
}
