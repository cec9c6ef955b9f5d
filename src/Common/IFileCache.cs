/*
 * Contract for the file cache. ResourceLoader checks Contains, registers downloaded files with
 * Add, and reads cached files back as bytes or as an AssetBundle.
 */
using ZENRIVAN.ResourceSystem.Infrastructure;
using UnityEngine;

namespace ZENRIVAN.ResourceSystem.Common
{
    public interface IFileCache
    {
        bool Contains(FileInfo fileInfo);
        void Add(string sourcePath, FileInfo fileInfo);
        void LoadData(FileInfo fileInfo, OnProgress onProgress, OnResponse<byte[]> onResponse);
        void LoadBundle(FileInfo fileInfo, OnProgress onProgress, OnResponse<AssetBundle> onResponse);
        string GetCacheFolder();
    }
}
