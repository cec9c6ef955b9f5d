using System.Collections.Generic;



namespace ZENRIVAN.ResourceSystem.ResourceProviders.ManifestResourceProvider.Infrastructure
{
  /// <summary>
  /// Asset information class
  /// Holds information about a single object inside an AssetBundle, such as deps, customInfo and other
  /// </summary>
  public class AssetInfo
  {
    #region Public properties

    /// <summary>
    /// Asset name
    /// </summary>
    public string Name { get; private set; }

    /// <summary>
    /// Asset tag for LifeTimeManager
    /// </summary>
    public string GameAssetTypeTag { get; set; }

    /// <summary>
    /// Asset dependencies
    /// </summary>
    public List<string> Dependencies { get; set; }

    /// <summary>
    /// Custom asset info, will be filled by custom processors of Asset bundle
    /// </summary>
    public Dictionary<string, string> CustomInfo { get; set; }

    #endregion



    #region .ctor

    /// <summary>
    /// .ctor
    /// </summary>
    /// <param name="name">Asset name</param>
    public AssetInfo(string name)
    {
      // Dependencies and CustomInfo start empty rather than null; Trim on the manifest may later
      // set them to null.
      Name = name;
      Dependencies = new List<string>();
      CustomInfo = new Dictionary<string, string>();
    }

    #endregion
  }
}
