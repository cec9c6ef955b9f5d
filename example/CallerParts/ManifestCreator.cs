/*
 * Decodes the bytes as UTF-8 JSON into a manifest through the injected serializer, then prepares
 * it before handing it back.
 */
using System.Text;
using ZENRIVAN.ResourceSystem.Common;
using ZENRIVAN.ResourceSystem.ResourceProviders.ExternalResourceProvider.Infrastructure;
using ZENRIVAN.ResourceSystem.ResourceProviders.ManifestResourceProvider.Infrastructure;

namespace ZENRIVAN.ResourceSystem.Example.CallerParts
{
    /// <summary>
    /// Bytes of JSON to a manifest that is untrimmed and initialized, ready for lookups.
    /// </summary>
    public class ManifestCreator : IResourceCreator
    {
        private readonly ISerializer _serializer;

        public ManifestCreator(ISerializer serializer)
        {
            _serializer = serializer;
        }

        public object Create(byte[] data)
        {
            var manifest = _serializer.Deserialize<ResourceSystemManifest>(Encoding.UTF8.GetString(data));
            // Runs before Initialize, so Initialize works on the restored lists that a trimmed
            // file leaves null.
            manifest.Untrim();
            manifest.Initialize();
            return manifest;
        }
    }
}
