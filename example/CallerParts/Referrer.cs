using ZENRIVAN.ResourceSystem.ResourceProviders.ManifestResourceProvider;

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
    }
}
