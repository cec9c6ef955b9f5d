/*
 * Extension methods that let callers use the ResourceSystem directly for external loads and cache
 * checks. Each one looks up the ExternalResourceProvider registered in the system, forwards its
 * arguments unchanged, and returns the provider's request or answer.
 */
using ZENRIVAN.ResourceSystem.Common;
using ZENRIVAN.ResourceSystem.Infrastructure;
using ZENRIVAN.ResourceSystem.ResourceProviders.ExternalResourceProvider.Requests;

namespace ZENRIVAN.ResourceSystem.ResourceProviders.ExternalResourceProvider
{
  public static class ExternalResourceProviderExtensions
  {
    /// <summary>
    /// Load external resource by url
    /// </summary>
    public static LoadExternalResourceRequest<TResourceType> LoadExternal<TResourceType>(this ResourceSystem resourceSystem, string url,
      OnResponse<TResourceType> onResponse, OnProgress onProgress = null, RequestPriority priority = RequestPriority.Medium,
      LoadMode loadMode = LoadMode.Default) where TResourceType : class
    {
      // The provider is looked up on every call rather than kept, so each call uses whatever
      // provider the system holds at that moment.
      var provider = resourceSystem.GetResourceProvider<ExternalResourceProvider>();
      return provider.LoadExternal(url, onResponse, onProgress, priority, loadMode);
    }

    /// <summary>
    /// Load external resource by content
    /// </summary>
    public static LoadContentRequest<TContentType, TContentResourceType> LoadExternal<TContentType, TContentResourceType>(this ResourceSystem resourceSystem, TContentType content,
      OnResponse<TContentResourceType> response, OnProgress onProgress = null, RequestPriority priority = RequestPriority.Medium,
      LoadMode loadMode = LoadMode.Default) where TContentType : LoadableContent where TContentResourceType : class
    {
      // In this overload a content object, not a URL, identifies what to load, and the result type
      // may differ from the content type.
      var provider = resourceSystem.GetResourceProvider<ExternalResourceProvider>();
      return provider.LoadExternal(content, response, onProgress, priority, loadMode);
    }

    /// <summary>
    /// Checking for any types of external content in cache
    /// </summary>
    public static bool IsInCache(this ResourceSystem resourceSystem, string url)
    {
      var provider = resourceSystem.GetResourceProvider<ExternalResourceProvider>();
      return provider.IsInCache(url);
    }

    /// <summary>
    /// Same cache check, keyed by a content object instead of a URL.
    /// </summary>
    public static bool IsInCache(this ResourceSystem resourceSystem, LoadableContent content)
    {
      var provider = resourceSystem.GetResourceProvider<ExternalResourceProvider>();
      return provider.IsInCache(content);
    }
  }
}
