/*
 * Stores fetched files under one folder at each FileInfo's relative path, with a sibling text file
 * holding the hash each was added with. Add copies the file and records the hash, Contains needs
 * both files and an equal hash, and the two load methods read the stored file back, reporting
 * progress 1 just before a successful response.
 */
using System;
using System.IO;
using ZENRIVAN.ResourceSystem.Common;
using ZENRIVAN.ResourceSystem.Infrastructure;
using UnityEngine;
using FileInfo = ZENRIVAN.ResourceSystem.Common.FileInfo;

namespace ZENRIVAN.ResourceSystem.Example.CallerParts
{
    /// <summary>
    /// A cache folder; beside each file, a ".hash" file keeps the hash it was added with.
    /// </summary>
    public class FileCache : IFileCache
    {
        private const string HashExtension = ".hash";

        private readonly string _folder;

        public FileCache(string folder)
        {
            _folder = Path.GetFullPath(folder);
        }

        public bool Contains(FileInfo fileInfo)
        {
            var hashPath = GetPath(fileInfo) + HashExtension;
            // A null hash is written and compared as an empty string, so a file added without a
            // hash still matches; if either file is missing, the result is false before any read.
            return File.Exists(GetPath(fileInfo)) && File.Exists(hashPath) && File.ReadAllText(hashPath) == (fileInfo.HashCode ?? string.Empty);
        }

        public void Add(string sourcePath, FileInfo fileInfo)
        {
            var path = GetPath(fileInfo);
            // A source that is already at the cache path isn't copied onto itself, but its hash
            // file is still rewritten.
            if (Path.GetFullPath(sourcePath) != path)
                File.Copy(sourcePath, path, true);

            File.WriteAllText(path + HashExtension, fileInfo.HashCode ?? string.Empty);
        }

        public void LoadData(FileInfo fileInfo, OnProgress onProgress, OnResponse<byte[]> onResponse)
        {
            byte[] data;
            try
            {
                data = File.ReadAllBytes(GetPath(fileInfo));
            }
            catch (Exception exception)
            {
                onResponse.Call(exception);
                return;
            }

            onProgress(1f);
            onResponse.Call(data);
        }

        public void LoadBundle(FileInfo fileInfo, OnProgress onProgress, OnResponse<AssetBundle> onResponse)
        {
            var bundle = AssetBundle.LoadFromFile(GetPath(fileInfo));
            if (bundle == null)
            {
                onResponse.Call(new Exception($"Can't open bundle '{fileInfo.Path}'"));
                return;
            }

            onProgress(1f);
            onResponse.Call(bundle);
        }

        public string GetCacheFolder()
        {
            return _folder;
        }

        private string GetPath(FileInfo fileInfo)
        {
            return Path.Combine(_folder, fileInfo.Path);
        }
    }
}
