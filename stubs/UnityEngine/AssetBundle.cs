// Unity stand-in: not the Unity engine, only the members that this repository calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// A bundle file is a text file with one asset name a line; the bundle's name is the file's.
    /// </summary>
    public class AssetBundle : Object
    {
        private static readonly List<AssetBundle> _loadedBundles = new List<AssetBundle>();

        private readonly List<string> _assetNames;
        private readonly Dictionary<string, Object> _assets = new Dictionary<string, Object>();

        private AssetBundle(string name, List<string> assetNames)
        {
            this.name = name;
            _assetNames = assetNames;
        }

        /// <returns>The bundle, or null when the file can't be read</returns>
        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path))
            {
                Debug.LogError($"Unable to open archive file: {path}");
                return null;
            }

            var assetNames = File.ReadAllLines(path).Select(line => line.Trim()).Where(line => line.Length > 0).ToList();
            var bundle = new AssetBundle(Path.GetFileName(path), assetNames);
            lock (_loadedBundles)
                _loadedBundles.Add(bundle);
            return bundle;
        }

        /// <summary>
        /// There are no build settings here, so a scene can be opened only from a loaded bundle
        /// that lists its name.
        /// </summary>
        internal static bool HoldsScene(string sceneName)
        {
            lock (_loadedBundles)
                return _loadedBundles.Any(bundle => bundle._assetNames.Contains(sceneName, StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The name is matched ignoring case; an asset the bundle lacks gives a null asset.
        /// </summary>
        public AssetBundleRequest LoadAssetAsync(string name)
        {
            lock (_assets)
            {
                var assetName = _assetNames.FirstOrDefault(item => string.Equals(item, name, StringComparison.OrdinalIgnoreCase));
                Object asset = null;
                if (assetName != null && !_assets.TryGetValue(assetName, out asset))
                {
                    asset = new Object { name = assetName };
                    _assets.Add(assetName, asset);
                }

                return new AssetBundleRequest(asset);
            }
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            lock (_loadedBundles)
                _loadedBundles.Remove(this);

            lock (_assets)
            {
                if (unloadAllLoadedObjects)
                {
                    foreach (var asset in _assets.Values)
                        Destroy(asset);
                }

                _assets.Clear();
            }
        }
    }
}
