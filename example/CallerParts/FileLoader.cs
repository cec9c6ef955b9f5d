using System;
using System.IO;
using ZENRIVAN.Common.Responses;
using ZENRIVAN.ResourceSystem.Common;
using ZENRIVAN.ResourceSystem.Infrastructure;

namespace ZENRIVAN.ResourceSystem.Example.CallerParts
{
    /// <summary>
    /// The content server's stand-in: a local folder, whose files are copied through file:// URLs.
    /// A relative URL is read from that folder.
    /// </summary>
    public class FileLoader : IFileLoader
    {
        private readonly Uri _serverUri;

        public int LoadedFilesCount { get; private set; }

        public FileLoader(string serverFolder)
        {
            _serverUri = new Uri(Path.GetFullPath(serverFolder) + Path.DirectorySeparatorChar);
        }

        public void LoadFile(string url, string path, OnProgress onProgress, Action<SimpleResponse> onResponse)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.Copy(new Uri(_serverUri, url).LocalPath, path, true);
            }
            catch (Exception exception)
            {
                onResponse(new SimpleResponse(exception));
                return;
            }

            LoadedFilesCount++;
            onProgress(1f);
            onResponse(new SimpleResponse());
        }
    }
}
