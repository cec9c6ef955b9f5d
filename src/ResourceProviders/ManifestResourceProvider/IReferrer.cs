/*
 * Lets a holder report whether it has been disposed.
 */
namespace ZENRIVAN.ResourceSystem.ResourceProviders.ManifestResourceProvider
{
    public interface IReferrer
    {
        bool IsDisposed();
    }
}
