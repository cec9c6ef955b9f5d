/*
 * Loads external files and turns them into typed resources. Each LoadExternal call wraps the
 * caller's callback so it runs through CoroutineManager dispatch with exceptions logged, builds a
 * request with a resolved load mode, sets its ProcessAction and queues it on the bound
 * ResourceSystem. When the request is processed, ResourceLoader fetches the data through the file
 * loader and cache, and the creator registered for the request's resource type builds the object;
 * its result or error completes the request.
 */
using System;
using System.Collections.Generic;
using ZENRIVAN.Common.Responses;
using ZENRIVAN.Common.Unity;
using ZENRIVAN.ResourceSystem.Common;
using ZENRIVAN.ResourceSystem.Infrastructure;
using ZENRIVAN.ResourceSystem.ResourceProviders.ExternalResourceProvider.Infrastructure;
using ZENRIVAN.ResourceSystem.ResourceProviders.ExternalResourceProvider.Requests;
using UnityEngine;

namespace ZENRIVAN.ResourceSystem.ResourceProviders.ExternalResourceProvider
{
    public class ExternalResourceProvider : ResourceProvider
    {
        private readonly ResourceLoader _resourceLoader;
        /// <summary>
        /// Used when no progress callback is given, so requests always carry a non-null OnProgress.
        /// </summary>
        private readonly OnProgress _progressDummy = _ => { };

        public LoadMode LoadMode { get; set; }
        public IFileLoader FileLoader { get; private set; }
        public IFileCache FileCache { get; private set; }
        public IFileCacheFileInfoProvider FileCacheFileInfoProvider { get; private set; }
        public Dictionary<Type, IResourceCreator> ResourceCreators { get; private set; }

        public ExternalResourceProvider(IFileLoader fileLoader,
                                        IFileCache fileCache,
                                        IFileCacheFileInfoProvider fileCacheFileInfoProvider)
        {
            FileLoader = fileLoader;
            FileCache = fileCache;
            FileCacheFileInfoProvider = fileCacheFileInfoProvider;

            // Online is the provider-wide default that requests passing LoadMode.Default inherit.
            LoadMode = LoadMode.Online;
            ResourceCreators = new Dictionary<Type, IResourceCreator>();

            // The loader is given the same loader, cache and file-info provider instances that the
            // properties expose.
            _resourceLoader = new ResourceLoader(FileLoader, FileCache, FileCacheFileInfoProvider);
        }

        public void SetResourceCreator<TResourceType>(IResourceCreator creator) 
        {
            SetResourceCreator(typeof(TResourceType), creator);
        }

        public void SetResourceCreator(Type resourceType, IResourceCreator creator) 
        {
            // Indexer assignment replaces any creator already registered for the type instead of
            // throwing.
            ResourceCreators[resourceType] = creator;
        }

        public LoadExternalResourceRequest<TResourceType> LoadExternal<TResourceType>(string url,
                                                                                      OnResponse<TResourceType> onResponse,
                                                                                      OnProgress onProgress = null,
                                                                                      RequestPriority priority = RequestPriority.Medium,
                                                                                      LoadMode loadMode = LoadMode.Default) where TResourceType : class
        {
            // Wrapping defers the callback to CoroutineManager's dispatch and logs, rather than
            // rethrows, any exception from it, so a failing handler does not reach the loading
            // code.
            OnResponse<TResourceType> responseAction = response =>
            {
                CoroutineManager.Instance.Dispatch(() =>
                {
                    try
                    {
                        onResponse(response);
                    }
                    catch (Exception ex)
                    {
                        Debug.LogError(string.Format("Error in response handler for requested url '{0}' : {1}\n{2}", url, ex.Message, ex.StackTrace));
                    }
                });
            };

            // The load mode is resolved now, so later changes to the provider's LoadMode do not
            // affect this request.
            var request = new LoadExternalResourceRequest<TResourceType>(url, GetRequestLoadMode(loadMode), responseAction, onProgress ?? _progressDummy, priority);
            // The url is parsed here, so a malformed url throws from this call before the request
            // is queued.
            var content = new ExternalContent(request.Url);

            // Loading starts only when ProcessRequest invokes this action, not during this call.
            request.ProcessAction = () => LoadExternalResource<ExternalContent, TResourceType>(content, request);

            // Requires Bind to have set ResourceSystem first.
            ResourceSystem.AddRequest(request);
            
            return request;
        }

        public LoadContentRequest<TContentType, TResourceType> LoadExternal<TContentType, TResourceType>(TContentType content, 
                                                                                                         OnResponse<TResourceType> onResponse,
                                                                                                         OnProgress onProgress = null,
                                                                                                         RequestPriority priority = RequestPriority.Medium,
                                                                                                         LoadMode loadMode = LoadMode.Default) 
                                                                                                         where TContentType : LoadableContent
                                                                                                         where TResourceType : class
        {
            // Same flow as the url overload, but the caller supplies the content object, so no url
            // parsing happens and errors name content.GetKey().
            OnResponse<TResourceType> responseAction = response =>
            {
                CoroutineManager.Instance.Dispatch(() =>
                {
                    try
                    {
                        onResponse(response);
                    }
                    catch (Exception ex)
                    {
                        Debug.LogError(string.Format("Error in response handler for requested content '{0}' : {1}\n{2}", content.GetKey(), ex.Message, ex.StackTrace));
                    }
                });
            };

            var request = new LoadContentRequest<TContentType, TResourceType>(content, GetRequestLoadMode(loadMode), responseAction, onProgress ?? _progressDummy, priority);

            request.ProcessAction = () => LoadExternalResource(content, request);
            
            ResourceSystem.AddRequest(request);
            
            return request;
        }

        public bool IsInCache(string url)
        {
            return IsInCache(new ExternalContent(url));
        }
        
        public bool IsInCache(LoadableContent content)
        {
            // Maps the content to its cache file info, then asks the cache whether that file is
            // held; no load is started.
            var fileInfo = FileCacheFileInfoProvider.GetFileInfo(content);
            return FileCache.Contains(fileInfo);
        }
        
        private void LoadExternalResource<TContentType, TContentResourceType>(TContentType content,
                                                                                NetResourceRequest<TContentResourceType> request)
                                                                                where TContentType : LoadableContent 
                                                                                where TContentResourceType : class
        {
            // Shared by both overloads; the callback receives either the raw file data or the load
            // error.
            _resourceLoader.LoadData(content, request.LoadMode, request.OnProgress, response =>
            {
                if (response.HasErrors)
                {
                    request.Complete(response.Error);
                }
                else
                {
                    Type resourceType = request.ResourceType;
                    // Lookup uses the request's exact generic type, so a creator registered for a
                    // base type or interface is not found.
                    if (!ResourceCreators.TryGetValue(resourceType, out IResourceCreator resourceCreator))
                    {
                        // The error completes the request instead of throwing, so the caller
                        // learns of the missing creator through its callback.
                        var exception = new Exception(string.Format("Creator for type '{0}' not setted", resourceType.Name));
                        request.Complete(exception);
                        return;
                    }

                    var fileData = response.Object;
                    try
                    {
                        // Null results and failed casts throw inside the try, so they reach the
                        // same catch and are reported with the creator's name.
                        object resource = resourceCreator.Create(fileData);
                        if (resource == null)
                        {
                            throw new Exception("Resource creator return 'null'");
                        }
                        // The as operator yields null on a type mismatch instead of throwing, and
                        // the next check turns that into a descriptive error.
                        var concreteResource = resource as TContentResourceType;
                        if (concreteResource == null)
                        {
                            throw new Exception(string.Format("Can't cast resource of type '{0}' to '{1}'", resourceType.Name, resource.GetType().Name));
                        }
                        request.Complete(concreteResource);
                    }
                    catch (Exception ex)
                    {
                        // The original exception is kept as InnerException, while the message
                        // names the target type and the creator type.
                        var exception = new Exception(string.Format("Can't create resource with type '{0}' using '{1}': {2}", resourceType.Name, resourceCreator.GetType().Name, ex.Message), ex);
                        request.Complete(exception);
                    }
                }
            });
        }

        private LoadMode GetRequestLoadMode(LoadMode loadMode)
        {
            // Example: with provider LoadMode Online, a request passing Default gets Online; any
            // other request mode is kept as passed.
            return loadMode == LoadMode.Default ? LoadMode : loadMode;
        }
    }
}
