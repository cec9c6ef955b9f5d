// Unity stand-in: not the Unity engine, only the members that this repository calls.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// The Resources folder is Assets/Resources under the working folder.
    /// </summary>
    public static class Resources
    {
        private const string Folder = "Assets/Resources";

        private static readonly Dictionary<string, Object> _loadedAssets = new Dictionary<string, Object>();

        /// <summary>
        /// Finds the file whose path under the Resources folder, without its extension, is path;
        /// the asset is null when there is none.
        /// </summary>
        public static ResourceRequest LoadAsync<T>(string path) where T : Object
        {
            lock (_loadedAssets)
            {
                if (!_loadedAssets.TryGetValue(path, out var asset) && Directory.Exists(Folder))
                {
                    var file = Directory.EnumerateFiles(Folder, "*", SearchOption.AllDirectories)
                        .FirstOrDefault(item => Path.ChangeExtension(Path.GetRelativePath(Folder, item), null).Replace('\\', '/') == path);
                    if (file != null)
                    {
                        asset = new Object { name = Path.GetFileNameWithoutExtension(file) };
                        _loadedAssets.Add(path, asset);
                    }
                }

                return new ResourceRequest(asset as T);
            }
        }

        /// <summary>
        /// Drops the engine's own hold on loaded resources, so the next load reads them anew.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets()
        {
            lock (_loadedAssets)
                _loadedAssets.Clear();

            return new AsyncOperation();
        }
    }
}
