// Unity stand-in: not the Unity engine, only the members that this repository calls.
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single,
        Additive
    }

    public struct Scene
    {
        public bool isLoaded { get; internal set; }
    }

    /// <summary>
    /// Keeps the names of the open scenes.
    /// </summary>
    public static class SceneManager
    {
        private static readonly List<string> _openScenes = new List<string>();

        /// <summary>
        /// The scene opens when the operation finishes; Single closes the other open scenes. A scene
        /// that no loaded bundle holds gives no operation.
        /// </summary>
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            if (!AssetBundle.HoldsScene(sceneName))
            {
                Debug.LogError($"Scene '{sceneName}' is in no loaded asset bundle");
                return null;
            }

            return new AsyncOperation(() =>
            {
                lock (_openScenes)
                {
                    if (mode == LoadSceneMode.Single)
                        _openScenes.Clear();
                    if (!_openScenes.Contains(sceneName))
                        _openScenes.Add(sceneName);
                }
            });
        }

        public static bool UnloadScene(string sceneName)
        {
            lock (_openScenes)
                return _openScenes.Remove(sceneName);
        }

        public static Scene GetSceneByName(string name)
        {
            lock (_openScenes)
                return new Scene { isLoaded = _openScenes.Contains(name) };
        }
    }
}
