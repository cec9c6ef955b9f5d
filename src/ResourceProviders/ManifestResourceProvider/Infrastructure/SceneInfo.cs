using System.Collections.Generic;

namespace ZENRIVAN.ResourceSystem.ResourceProviders.ManifestResourceProvider.Infrastructure
{
  /// <summary>
  /// Scene information class
  /// Holds information about a single scene and it's dependecies
  /// </summary>
  public class SceneInfo
  {
    #region Public properties

    /// <summary>
    /// Scene asset name
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Scene dependencies
    /// </summary>
    public List<string> Dependencies { get; set; }

    /// <summary>
    /// Scene custom info
    /// </summary>
    public Dictionary<string, string> CustomInfo { get; set; }

    #endregion



    #region .ctor
    /// <summary>
    /// Collections start empty so dependency lookups can iterate them without null checks.
    /// </summary>
    public SceneInfo()
    {
      Dependencies = new List<string>();
      CustomInfo = new Dictionary<string, string>();
    }

    /// <summary>
    /// .ctor
    /// </summary>
    /// <param name="name">Scene name</param>
    public SceneInfo(string name) : this()
    {
      Name = name;
    }

    #endregion
  }
}
