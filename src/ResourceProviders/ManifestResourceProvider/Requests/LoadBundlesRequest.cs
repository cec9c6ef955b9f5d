/*
 * Simple request carrying a list of bundles to load and a flag for loading them into memory. The
 * constructor only stores both, leaving callbacks and priority to the base request.
 */
using System.Collections.Generic;

using ZENRIVAN.ResourceSystem.ResourceProviders.ManifestResourceProvider.Infrastructure;
using ZENRIVAN.ResourceSystem.Infrastructure;



namespace ZENRIVAN.ResourceSystem.ResourceProviders.ManifestResourceProvider.Requests
{
  /// <summary>
  /// Request for loading a bundle from ManifestResourceProvider 
  /// </summary>
  public class LoadBundlesRequest : SimpleRequest
  {
    #region Public properties

    public List<BundleInfo> BundleInfos { get; private set; }
    public bool LoadToMemory { get; private set; }

    #endregion



    #region .ctor

    public LoadBundlesRequest(List<BundleInfo> bundleInfos, OnResponse onResponse, OnProgress onProgress, bool loadToMemory, RequestPriority priority) : base(onResponse, onProgress, priority)
    {
      BundleInfos = bundleInfos;
      LoadToMemory = loadToMemory;
    }

    #endregion
  }
}
