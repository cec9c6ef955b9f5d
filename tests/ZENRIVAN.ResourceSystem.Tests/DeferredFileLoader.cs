/*
 * Lets a test decide when downloads happen. LoadFile only records the URL and queues a call.
 * Release runs every queued call: each first reports 0.5 progress, then passes its original
 * arguments to the wrapped loader. The queue and the URL record share one lock, so the test thread
 * can poll Urls while another thread queues loads.
 */
using System;
using System.Collections.Generic;
using ZENRIVAN.Common.Responses;
using ZENRIVAN.ResourceSystem.Common;
using ZENRIVAN.ResourceSystem.Infrastructure;

namespace ZENRIVAN.ResourceSystem.Tests
{
    /// <summary>
    /// Holds each download, reporting half its progress, until Release hands it to the real loader.
    /// </summary>
    internal sealed class DeferredFileLoader : IFileLoader
    {
        private readonly IFileLoader _fileLoader;
        /// <summary>
        /// This list also serves as the lock for _urls.
        /// </summary>
        private readonly List<Action> _downloads = new List<Action>();
        /// <summary>
        /// Release never clears this record, so it counts every request ever made, including those
        /// already released.
        /// </summary>
        private readonly List<string> _urls = new List<string>();

        public List<string> Urls
        {
            get
            {
                lock (_downloads)
                    return new List<string>(_urls);
            }
        }

        public DeferredFileLoader(IFileLoader fileLoader)
        {
            _fileLoader = fileLoader;
        }

        public void LoadFile(string url, string path, OnProgress onProgress, Action<SimpleResponse> onResponse)
        {
            lock (_downloads)
            {
                _urls.Add(url);
                // Nothing reaches the wrapped loader until Release, because this closure only
                // captures the arguments.
                _downloads.Add(() =>
                {
                    onProgress(0.5f);
                    _fileLoader.LoadFile(url, path, onProgress, onResponse);
                });
            }
        }

        public void Release()
        {
            Action[] downloads;
            lock (_downloads)
            {
                // The queue is copied and emptied under the lock, and the downloads run outside
                // it. A response handler that calls LoadFile again can then take the lock, and its
                // download waits for the next Release instead of joining this one.
                downloads = _downloads.ToArray();
                _downloads.Clear();
            }

            foreach (var download in downloads)
                download();
        }
    }
}
