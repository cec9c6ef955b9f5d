/*
 * Request for one asset by key, with an optional reference record. Complete turns the raw loaded
 * object into the requested type, or into an error for the base request.
 */
using System;

using ZENRIVAN.ResourceSystem.Infrastructure;

using UnityEngine;



namespace ZENRIVAN.ResourceSystem.ResourceProviders.ManifestResourceProvider.Requests
{
  /// <summary>
  /// Request for loading a resource from ManifestResourceProvider 
  /// </summary>
  /// <typeparam name="TResourceType">Resource type </typeparam>
  public class LoadAssetRequest<TResourceType> : ResourceRequest<TResourceType> where TResourceType : class
  {
    public string AssetKey { get; private set; }



    public ReferenceInfo ReferenceInfo { get; private set; }



    #region .ctor

    public LoadAssetRequest(string assetKey, ReferenceInfo referenceInfo, OnResponse<TResourceType> onResponse, OnProgress onProgress, RequestPriority priority) : base(onResponse, onProgress, priority)
    {
      AssetKey = assetKey;
      ReferenceInfo = referenceInfo;
    }

    #endregion



    public void Complete(UnityEngine.Object asset)
    {
      TResourceType resource = asset as TResourceType;
      if (resource == null)
      {
        // When the object isn't the requested type but is a GameObject, the component of that type
        // on it is used, so asking for a component type on a prefab returns that component.
        GameObject gameObject = asset as GameObject;
        if (gameObject != null)
          resource = gameObject.GetComponent<TResourceType>();
      }

      if (resource == null)
      {
        string error;
        // A null asset and an asset of the wrong type get different error messages.
        if (asset == null)
          error = $"Unknown error occured while loading asset '{AssetKey}'";
        else
          error = $"Asset '{AssetKey}' requested for load with wrong type '{typeof(TResourceType).Name}', instead of '{asset.GetType().Name}' real asset type";

        Complete(new Exception(error));
      }
      else
        Complete(resource);
    }
  }
}
