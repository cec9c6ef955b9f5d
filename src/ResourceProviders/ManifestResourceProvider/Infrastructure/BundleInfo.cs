using System.Collections.Generic;

using ZENRIVAN.ResourceSystem.Common;

namespace ZENRIVAN.ResourceSystem.ResourceProviders.ManifestResourceProvider.Infrastructure
{
  /// <summary>
  /// Bundle information class
  /// Holds information about a single BundleInfo, such as included assets, customInfo and other
  /// </summary>
  public class BundleInfo : LoadableContent
  {
    #region Public properties

    /// <summary>
    /// Bundle name
    /// </summary>
    public string Name { get; private set; }

    /// <summary>
    /// Bundle assets list
    /// </summary>
    public List<string> AssetInfos { get; set; }

    /// <summary>
    /// Custom bundle info, will be filled by custom processors of Asset bundle
    /// </summary>
    public Dictionary<string, string> CustomInfo { get; set; }

    /// <summary>
    /// Bundle size
    /// </summary>
    public long Size { get; set; }

    #endregion



    #region .ctor

    /// <summary>
    /// .ctor
    /// </summary>
    /// <param name="name">Bundle name</param>
    /// <param name="assetNames">Asset names</param>
    public BundleInfo(string name, List<string> assetNames) : base(null, null)
    {
      // The base content gets no url or hash; the bundle is identified only by its name through
      // GetKey.
      Name = name;
      AssetInfos = assetNames;
    }

    #endregion



    /// <summary>
    /// The bundle name serves as the content key, so two bundles with the same name share one key.
    /// </summary>
    public override string GetKey()
    {
      return Name;
    }
  }
}
