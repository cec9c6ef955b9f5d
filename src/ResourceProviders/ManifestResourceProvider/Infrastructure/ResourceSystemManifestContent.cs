/*
 * Describes the downloadable manifest data as custom loadable content under one fixed key, with
 * the URL and hash given either combined in one string or separately.
 */
using ZENRIVAN.ResourceSystem.Common;

namespace ZENRIVAN.ResourceSystem.ResourceProviders.ManifestResourceProvider.Infrastructure
{
  public class ResourceSystemManifestContent : CustomLoadableContent
  {
    public const string ResourceSystemManifestContentKey = "RS.Manifest.data";

    #region .ctor
    public ResourceSystemManifestContent(string downloadUrlWithHashCode) : base(ResourceSystemManifestContentKey, downloadUrlWithHashCode) { }

    public ResourceSystemManifestContent(string downloadUrl, string hashCode) : base(ResourceSystemManifestContentKey, downloadUrl, hashCode) { }

    #endregion
  }
}
