using System;
using System.Collections.Generic;
using System.Linq;



namespace ZENRIVAN.ResourceSystem.ResourceProviders.ManifestResourceProvider.Infrastructure
{
  /// <summary>
  /// ResourceSystem manifest class
  /// Hold information about all loadable and non-used assets
  /// </summary>
  public class ResourceSystemManifest
  {
    #region Public properties

    /// <summary>
    /// Storage for all asset info
    /// </summary>
    public Dictionary<string, AssetInfo> AssetInfos { get; private set; }

    /// <summary>
    /// Storage for all bundle info
    /// </summary>
    public Dictionary<string, BundleInfo> BundleInfos { get; private set; }

    /// <summary>
    /// Storage for all scene info
    /// </summary>
    public Dictionary<string, SceneInfo> SceneInfos { get; private set; }

    #endregion



    /// <summary>
    /// Index of all assets AND bundleName with all bundleInfo placed in this bundle
    /// </summary>
    private readonly Dictionary<string, BundleInfo> _infoIndex = new Dictionary<string, BundleInfo>();



    #region .ctor

    /// <summary>
    /// .ctor
    /// </summary>
    public ResourceSystemManifest()
    {
      AssetInfos = new Dictionary<string, AssetInfo>();
      BundleInfos = new Dictionary<string, BundleInfo>();
      SceneInfos = new Dictionary<string, SceneInfo>();
    }

    #endregion



    #region Public methods

    /// <summary>
    /// Method for getting bundle, which contains requested asset
    /// </summary>
    /// <param name="assetName">Asset name to find bundle</param>
    /// <returns>Bundle to load</returns>
    public BundleInfo GetBundleByAssetName(string assetName)
    {
      if (string.IsNullOrEmpty(assetName))
        throw new ArgumentException("Asset name is empty");

      // Lookups are case-insensitive because Initialize stores asset names lowercased.
      if (!_infoIndex.TryGetValue(assetName.ToLower(), out BundleInfo bundleInfo))
        throw new ArgumentException($"Asset {assetName} not found in Manifest");

      return bundleInfo;
    }

    /// <summary>
    /// Get's full dependency tree for assetKey
    /// </summary>
    /// <param name="assetKey">Asset to get info for</param>
    /// <returns>List of all assetinfos in requested asset's dependency tree, including asset itself</returns>
    public List<AssetInfo> GetAssetWithDependencies([JetBrains.Annotations.NotNull] string assetKey)
    {
      // The key must exist in AssetInfos, otherwise the indexer throws KeyNotFoundException.
      if (string.IsNullOrEmpty(assetKey))
        throw new ArgumentNullException(nameof(assetKey));

      // The asset comes first, followed by its dependencies resolved recursively.
      AssetInfo assetInfo = AssetInfos[assetKey];
      List<AssetInfo> assetInfos = new List<AssetInfo>();

      // Adding asset
      assetInfos.Add(assetInfo);

      // Adding this asset dependencies
      assetInfos.AddRange(GetAssetsDependencies(assetInfo.Dependencies));

      return assetInfos;
    }

    /// <summary>
    /// Get's asset infos by asset tag
    /// </summary>
    /// <param name="tag">GameAssetType tag</param>
    /// <returns>List of all assetinfos with requested tag</returns>
    public List<AssetInfo> GetAssetInfosByTag(string tag)
    {
      if (string.IsNullOrEmpty(tag))
        throw new ArgumentException("Tag name is empty");

      // ToList never returns null, so an unused tag yields an empty list rather than an exception.
      List<AssetInfo> gameAssetInfos = AssetInfos.Values.Where(assetInfo => assetInfo.GameAssetTypeTag == tag).ToList();
      if (gameAssetInfos == null)
        throw new ArgumentException($"Manifest don't contains any bundles for '{tag}' GameAssetType.Tag ");

      return gameAssetInfos.Distinct().ToList();
    }

    public List<AssetInfo> GetSceneDependencies(SceneInfo sceneInfo)
    {
      if (sceneInfo == null)
        throw new ArgumentNullException(nameof(sceneInfo));

      return GetAssetsDependencies(sceneInfo.Dependencies);
    }

    /// <summary>
    /// Resolves each dependency recursively together with its own dependencies, removing duplicates
    /// by reference at the end. A dependency cycle would recurse without end.
    /// </summary>
    private List<AssetInfo> GetAssetsDependencies(List<string> assetNames)
    {
      List<AssetInfo> resultAssetInfos = new List<AssetInfo>();

      for (int i = 0, count = assetNames.Count; i < count; i++)
      {
        string assetDependencyName = assetNames[i];
        // A dependency missing from AssetInfos stops the whole lookup with an exception instead of
        // being skipped.
        if (AssetInfos.TryGetValue(assetDependencyName, out AssetInfo dependencyAssetInfo))
        {
          // Dependencies call back into GetAssetWithDependencies, so each dependency appears
          // before its own dependencies in the list.
          resultAssetInfos.AddRange(GetAssetWithDependencies(dependencyAssetInfo.Name));
        }
        else
          throw new NullReferenceException($"Dependency '{assetDependencyName}' doesn't have AssetInfo in manifest. Check your processors for custom adding dependencies or AssetInfos");
      }

      return resultAssetInfos.Distinct().ToList();
    }

    /// <summary>
    /// Initialization
    /// </summary>
    public void Initialize()
    {
      _infoIndex.Clear();

      // Indexing asset names for faster access
      foreach (BundleInfo bundleInfo in BundleInfos.Values)
      {
        for (int i = 0, count = bundleInfo.AssetInfos.Count; i < count; i++)
        {
          string loadAssetName = bundleInfo.AssetInfos[i];
          // Add throws if the same asset name, ignoring case, appears in two bundles.
          _infoIndex.Add(loadAssetName.ToLower(), bundleInfo);
        }
      }
    }

    /// <summary>
    /// Trim
    /// </summary>
    public void Trim()
    {
      // Trimming BundleInfo
      foreach (BundleInfo bundleInfo in BundleInfos.Values)
      {
        if (bundleInfo.CustomInfo != null && bundleInfo.CustomInfo.Count == 0)
          bundleInfo.CustomInfo = null;
      }

      // Trimming AssetInfo
      foreach (AssetInfo assetInfo in AssetInfos.Values)
      {
        if (assetInfo.CustomInfo != null && assetInfo.CustomInfo.Count == 0)
          assetInfo.CustomInfo = null;

        if (assetInfo.Dependencies != null && assetInfo.Dependencies.Count == 0)
          assetInfo.Dependencies = null;
      }

      // An empty scene table becomes null, so SceneInfos can be null until Untrim.
      if (SceneInfos != null && SceneInfos.Count == 0)
        SceneInfos = null;
    }

    /// <summary>
    /// Restores the empty collections removed by Trim
    /// </summary>
    public void Untrim()
    {
      // Removing object trimming from BundleInfo
      foreach (BundleInfo bundleInfo in BundleInfos.Values)
      {
        if (bundleInfo.CustomInfo == null)
          bundleInfo.CustomInfo = new Dictionary<string, string>();
      }

      // Removing object trimming from AssetInfo
      foreach (AssetInfo assetInfo in AssetInfos.Values)
      {
        if (assetInfo.CustomInfo == null)
          assetInfo.CustomInfo = new Dictionary<string, string>();

        if (assetInfo.Dependencies == null)
          assetInfo.Dependencies = new List<string>();
      }

      if (SceneInfos == null)
        SceneInfos = new Dictionary<string, SceneInfo>();
    }

    #endregion
  }
}
