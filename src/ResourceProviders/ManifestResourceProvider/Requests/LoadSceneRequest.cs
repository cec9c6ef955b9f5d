/*
 * Simple request naming a scene to load, the referrer asking for it and the Unity scene load mode.
 * All three are stored once and are read-only afterwards, with callbacks and priority kept by the
 * base request.
 */
using ZENRIVAN.ResourceSystem.Infrastructure;

using UnityEngine.SceneManagement;

namespace ZENRIVAN.ResourceSystem.ResourceProviders.ManifestResourceProvider.Requests
{
  /// <summary>
  /// Request for loading a scene from ManifestResourceProvider
  /// </summary>
  public class LoadSceneRequest : SimpleRequest
  {
    #region Public properties

    public string SceneKey { get; private set; }
    public IReferrer Referrer { get; private set; }

    public LoadSceneMode LoadSceneMode { get; private set; }

    #endregion



    #region .ctor

    public LoadSceneRequest(string sceneKey, IReferrer referrer, LoadSceneMode loadSceneMode, OnResponse onResponse, OnProgress onProgress, RequestPriority priority) : base(onResponse, onProgress, priority)
    {
      SceneKey = sceneKey;
      Referrer = referrer;
      LoadSceneMode = loadSceneMode;
    }

    #endregion
  }
}
