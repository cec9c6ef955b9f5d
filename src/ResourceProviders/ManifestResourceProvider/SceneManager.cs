/*
 * Loads Unity scenes by name on the main thread through a coroutine. It remembers the last scene
 * loaded in single mode, with its referrer, so that scene can later be unloaded. Additive loads
 * leave that record alone, and a failed load changes nothing.
 */
using System;
using System.Collections;

using ZENRIVAN.ResourceSystem.Common;
using ZENRIVAN.ResourceSystem.Infrastructure;

using ZENRIVAN.Common.Unity;
using ZENRIVAN.Common.Responses;


using UnityEngine.SceneManagement;
using UnityEngine;



namespace ZENRIVAN.ResourceSystem.ResourceProviders.ManifestResourceProvider
{
  internal class SceneManager
  {
    #region Public properties

    public string CurrentSceneName { get; private set; }
    public IReferrer CurrentSceneReferrer { get; private set; }

    #endregion



    #region Public methods

    public void LoadScene(string sceneName, IReferrer referrer, OnProgress onProgress, OnResponse onResponse, LoadSceneMode loadMode = LoadSceneMode.Single)
    {
      CoroutineManager.Instance.StartCoroutineInMainThread(LoadScene(sceneName, loadMode, onProgress,
            (response) =>
            {
              if (response.Success && loadMode == LoadSceneMode.Single)
              {
                CurrentSceneName = sceneName;
                CurrentSceneReferrer = referrer;
              }

              onResponse(response);
            }));
    }

    public void UnloadCurrentScene()
    {
      if (string.IsNullOrEmpty(CurrentSceneName))
        return;

      // Unloads by the recorded name and clears both fields, so a second call does nothing until
      // another single-mode load succeeds.
      UnityEngine.SceneManagement.SceneManager.UnloadScene(CurrentSceneName);
      CurrentSceneName = null;
      CurrentSceneReferrer = null;
    }

    #endregion



    #region Private methods

    private IEnumerator LoadScene(string sceneName, LoadSceneMode sceneMode, OnProgress onProgress, OnResponse onResponse)
    {
      AsyncOperation loadOperation;

      // Only the start call sits in the try because C# allows no yield return inside a try block
      // that has a catch, so the waiting loop lies outside it.
      try
      {
        loadOperation = UnityEngine.SceneManagement.SceneManager.LoadSceneAsync(sceneName, sceneMode);
      }
      catch (Exception e)
      {
        onResponse.Call(e);
        yield break;
      }

      // A scene that is neither in the build nor in a loaded bundle gives no operation.
      if (loadOperation == null)
      {
        onResponse.Call(new Exception($"Scene '{sceneName}' can't be loaded"));
        yield break;
      }

      while (!loadOperation.isDone)
      {
        // Progress is reported once per frame while the operation runs. The last value sent is the
        // one seen before isDone turned true.
        onProgress.Invoke(loadOperation.progress);
        yield return null;
      }

      onResponse.Call();
      yield return null;
    }

    #endregion
  }
}
