/*
 * Typed request that adds nothing to its base: the constructor only passes the callbacks and
 * priority on, and TResourceType has no constraint.
 */
using ZENRIVAN.ResourceSystem.Infrastructure;

using UnityEngine;



namespace ZENRIVAN.ResourceSystem.ResourceProviders.ManifestResourceProvider.Requests
{
  /// <summary>
  /// Request for loading a sub asset from ManifestResourceProvider 
  /// </summary>
  internal class LoadSubAssetRequest<TResourceType> : ResourceRequest<TResourceType>
  {
    #region .ctor
    public LoadSubAssetRequest(OnResponse<TResourceType> onResponse, OnProgress onProgress, RequestPriority priority) : base(onResponse, onProgress, priority)
    {
    }

    #endregion
  }
}
