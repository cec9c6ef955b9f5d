using ZENRIVAN.ResourceSystem.ResourceProviders.ExternalResourceProvider;
using ZENRIVAN.ResourceSystem.ResourceProviders.ManifestResourceProvider;
using Object = UnityEngine.Object;

namespace ZENRIVAN.ResourceSystem.Example.CallerParts
{
    /// <summary>
    /// Holds assets until it is disposed.
    /// </summary>
    public class Referrer : IReferrer
    {
        private bool _disposed;

        public void Dispose()
        {
            _disposed = true;
        }

        public bool IsDisposed()
        {
            return _disposed;
        }

        /// <summary>
        /// An asset in memory, looked at through a referrer whose reference is released at once.
        /// </summary>
        public static Object Peek(ResourceSystem resourceSystem, string assetKey)
        {
            var probe = new Referrer();
            var asset = resourceSystem.LoadAsset<Object>(assetKey, probe, response => { }).Resource;
            resourceSystem.Unload(assetKey, probe);
            return asset;
        }
    }
}
