/*
 * Builds a resource object from raw loaded bytes.
 */
namespace ZENRIVAN.ResourceSystem.ResourceProviders.ExternalResourceProvider.Infrastructure
{
    public interface IResourceCreator
    {
        object Create(byte[] data);
    }
}
