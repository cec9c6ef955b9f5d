/*
 * Loads content as raw bytes or as an AssetBundle, first downloading it into the file cache when
 * the cache does not have it. LoadData and LoadBundle go through LoadResource, which merges
 * concurrent calls for the same content and result type into one LoadRequest. LoadResource then
 * reads from the cache, fails in Offline mode, or calls DownloadContent. DownloadContent merges
 * concurrent downloads of equal content into one DownloadRequest, writes the file under the cache
 * folder through IFileLoader, and registers it with the cache on success. DownloadContents runs
 * DownloadContent for each entry of a list and reports averaged progress and one combined
 * response.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ZENRIVAN.Common.Responses;
using ZENRIVAN.ResourceSystem.Infrastructure;
using UnityEngine;

namespace ZENRIVAN.ResourceSystem.Common
{
    public class ResourceLoader
    {
        /// <summary>
        /// The download fills the first 0.8 of a load's reported progress and reading from the
        /// cache fills the remaining 0.2. For example, a half-done download reports 0.4, and a
        /// half-done read reports 0.8 + 0.5 × 0.2 = 0.9.
        /// </summary>
        private const float ProgressPartLoadFile = 0.8f;
        private const float ProgressPartLoadData = 1f - ProgressPartLoadFile;

        private readonly object _lock = new object();
        /// <summary>
        /// Pending loads, keyed by content and requested result type and guarded by _lock. An entry
        /// lives from the start of a request until just before its callbacks run.
        /// </summary>
        private readonly Dictionary<(LoadableContent, Type), LoadRequestBase> _loadRequests;
        /// <summary>
        /// Pending downloads, keyed by content and guarded by locking this dictionary itself.
        /// Contents with the same URL and hash share one download, whatever their keys.
        /// </summary>
        private readonly Dictionary<LoadableContent, DownloadRequest> _downloadRequests;

        public IFileLoader FileLoader { get; private set; }
        public IFileCache FileCache { get; private set; }
        public IFileCacheFileInfoProvider FileCacheFileInfoProvider { get; private set; }

        public ResourceLoader(IFileLoader fileLoader, IFileCache fileCache, IFileCacheFileInfoProvider fileCacheFileInfoProvider)
        {
            FileLoader = fileLoader;
            FileCache = fileCache;
            FileCacheFileInfoProvider = fileCacheFileInfoProvider;

            _loadRequests = new Dictionary<(LoadableContent, Type), LoadRequestBase>();
            _downloadRequests = new Dictionary<LoadableContent, DownloadRequest>();
        }

        public void LoadData(LoadableContent content, LoadMode loadMode, OnProgress onProgress, OnResponse<byte[]> onResponse)
        {
            LoadResource(content, loadMode, FileCache.LoadData, onProgress, onResponse);
        }

        public void LoadBundle(LoadableContent content, LoadMode loadMode, OnProgress onProgress, OnResponse<AssetBundle> onResponse)
        {
            LoadResource(content, loadMode, FileCache.LoadBundle, onProgress, onResponse);
        }

        /// <summary>
        /// An empty list gets its response at once. Otherwise each entry's callbacks update a
        /// shared per-index progress array and a completion list. The response fires once every
        /// entry has answered, carrying an exception that joins all error messages if any entry
        /// failed.
        /// </summary>
        public void DownloadContents(List<LoadableContent> contents, OnProgress onProgress, OnResponse onResponse)
        {
            var contentsCount = contents.Count;
            if (contentsCount == 0)
            {
                onResponse.Call();
                return;
            }

            var contentProgress = new float[contentsCount];
            var errorStringBuilder = new StringBuilder();
            var loadedContent = new List<LoadableContent>(contentsCount);

            Action<int, float> onContentProgress = (index, progress) =>
            {
                contentProgress[index] = progress;
                // Overall progress is the mean of the entries' progress. With four entries and one
                // of them finished, 1 / 4 = 0.25.
                var totalProgress = contentProgress.Sum() / contentsCount;
                onProgress(totalProgress);
            };

            Action<LoadableContent, SimpleResponse> onContentResponse = (content, contentResponse)=>
            {
                if (contentResponse.HasErrors)
                {
                    errorStringBuilder.AppendLine(contentResponse.Error.Message);
                }
                
                // Completion counts responses, not distinct contents. A list holding equal
                // contents still completes, because each entry either joins the running download
                // or finds the file already cached.
                loadedContent.Add(content);
                if (loadedContent.Count == contentsCount)
                {
                    if (errorStringBuilder.Length == 0)
                    {
                        onResponse.Call();
                    }
                    else
                    {
                        onResponse.Call(new Exception(errorStringBuilder.ToString()));
                    }
                }
            };

            for (var index = 0; index < contentsCount; index++)
            {
                // The loop variable is copied so that each progress lambda writes to its own slot.
                var currentIndex = index;
                var content = contents[index];
                DownloadContent(content, progress => onContentProgress(currentIndex, progress), contentResponse => onContentResponse(content, contentResponse));   
            }
        }
    
        /// <summary>
        /// Joins a running download of equal content, answers at once when the file is already
        /// cached, or starts a new download to the cache path. A new download stays recorded until
        /// it finishes.
        /// </summary>
        public void DownloadContent(LoadableContent content, OnProgress onProgress, OnResponse onResponse)
        {
            // Monitor locks are reentrant, so a file loader that calls back synchronously on this
            // thread can take this lock again without blocking.
            lock (_downloadRequests)
            {
                var url = content.DownloadUrl;
                if (_downloadRequests.TryGetValue(content, out var existingRequest))
                {
                    // A caller that joins here receives only progress reported from now on, not
                    // earlier values.
                    existingRequest.ProgressChanged += onProgress;
                    existingRequest.ResponseReceived += onResponse;
                    return;
                }
                
                var fileInfo =  FileCacheFileInfoProvider.GetFileInfo(content);
                if (FileCache.Contains(fileInfo))
                {
                    onResponse.Call();
                    return;
                }

                var request = new DownloadRequest(content, onProgress, onResponse);
                _downloadRequests.Add(content, request);

                var cacheFolder = FileCache.GetCacheFolder();
                // The cache path is the provider's relative FileInfo.Path under the cache folder.
                // The same FileInfo is later passed to FileCache.Add, so Contains can find the
                // file.
                var cachePath = Path.Combine(cacheFolder, fileInfo.Path);
                FileLoader.LoadFile(url, cachePath, request.OnProgress,
                    downloadResponse =>
                    {
                        lock (_downloadRequests)
                        {
                            if (downloadResponse.Success)
                            {
                                // Only a successful download is registered. On failure the cache
                                // is not touched, and callers get the error.
                                FileCache.Add(cachePath, fileInfo);
                            }

                            // The request is removed before callbacks run, so a callback that asks
                            // again starts a new download instead of joining this finished one. The
                            // callbacks run after the lock, as they may take the callers' own locks.
                            _downloadRequests.Remove(content);
                        }
                        request.OnResponse(downloadResponse);
                    });
            }
        }

        /// <summary>
        /// Shared body of LoadData and LoadBundle, where loadFromCache is the matching IFileCache
        /// method. Default and Online behave the same here, because only Offline refuses to
        /// download on a cache miss.
        /// </summary>
        private void LoadResource<TDataType>(LoadableContent content, LoadMode loadMode,
            Action<FileInfo, OnProgress, OnResponse<TDataType>> loadFromCache, OnProgress onProgress,
            OnResponse<TDataType> onResponse)
        {
            var key = (content, typeof(TDataType));
            lock (_lock)
            {
                _loadRequests.TryGetValue(key, out var prevLoadRequest);
                // Only a running request of the same result type is joined. Loading the same
                // content as data and as a bundle runs two requests, under two keys.
                if (prevLoadRequest is LoadRequest<TDataType> loadRequest)
                {
                    loadRequest.ProgressChanged += onProgress;
                    loadRequest.ResponseReceived += onResponse;
                    return;
                }

                loadRequest = new LoadRequest<TDataType>(content, onProgress, onResponse);
                _loadRequests.Add(key, loadRequest);
    
                // Every path below reports through these wrappers, which forward to all callers
                // joined on the request.
                OnProgress onRequestProgress = progress => loadRequest.OnProgress(progress);
                // As with downloads, the request is removed before callbacks run, and they run after
                // the lock.
                OnResponse<TDataType> onRequestResponse = response =>
                {
                    lock (_lock)
                    {
                        _loadRequests.Remove(key);
                    }
                    loadRequest.OnResponse(response);
                };
            
                var fileInfo =  FileCacheFileInfoProvider.GetFileInfo(content);
                if (FileCache.Contains(fileInfo))
                {
                    // On a cache hit, read progress is passed through unscaled, from 0 to 1.
                    loadFromCache(fileInfo, onRequestProgress, onRequestResponse);
                    return;
                }
    
                if (loadMode == LoadMode.Offline)
                {
                    // In Offline mode a cache miss fails without starting a download.
                    onRequestResponse.Call(new Exception($"Requested content '{fileInfo.Path}' not found in cache in {loadMode.ToString()} mode"));
                    return;
                }
                
                DownloadContent(content,
                    loadFileProgress => 
                        onRequestProgress(loadFileProgress * ProgressPartLoadFile),
                    downloadResponse =>
                    {
                        // A failed download ends the load with the download's error, and the read
                        // step is skipped.
                        if (downloadResponse.HasErrors)
                        {
                            onRequestResponse.Call(downloadResponse.Error);
                            return;
                        }

                        // After a successful download the file has been added to the cache, so the
                        // same fileInfo is read from there.
                        loadFromCache(fileInfo, 
                            loadDataProgress =>  
                                onRequestProgress(ProgressPartLoadFile + loadDataProgress * ProgressPartLoadData), 
                            onRequestResponse);
                    });
            }
        }

        /// <summary>
        /// Sends progress out to every subscribed caller. The subclasses add a response event of
        /// their own type.
        /// </summary>
        private abstract class LoadRequestBase
        {
            public event OnProgress ProgressChanged;
            protected LoadableContent Content { get; set; }

            public void OnProgress(float progress)
            {
                ProgressChanged?.Invoke(progress);
            }
        }

        /// <summary>
        /// Sends one SimpleResponse to every caller joined on a shared download.
        /// </summary>
        private class DownloadRequest : LoadRequestBase
        {
            public event OnResponse ResponseReceived;
            
            public DownloadRequest(LoadableContent content, OnProgress onProgressChanged, OnResponse onResponseReceived)
            {
                Content = content;
                ProgressChanged += onProgressChanged;
                ResponseReceived += onResponseReceived;
            }

            public void OnResponse(SimpleResponse response)
            {
                ResponseReceived?.Invoke(response);
            }
        }
        
        /// <summary>
        /// Sends one typed response to every caller joined on a shared load of one result type.
        /// </summary>
        private class LoadRequest<TResourceType> : LoadRequestBase
        {
            public event OnResponse<TResourceType> ResponseReceived;
            
            public LoadRequest(LoadableContent content, OnProgress onProgressChanged, OnResponse<TResourceType> onResponseReceived)
            {
                Content = content;
                ProgressChanged += onProgressChanged;
                ResponseReceived += onResponseReceived;
            }

            public void OnResponse(ObjectResponse<TResourceType> response)
            {
                ResponseReceived?.Invoke(response);
            }
        }
    }
}
