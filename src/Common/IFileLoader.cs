/*
 * Downloads a URL to a local file path, reporting progress and then a response.
 */
using System;
using ZENRIVAN.Common.Responses;
using ZENRIVAN.ResourceSystem.Infrastructure;

namespace ZENRIVAN.ResourceSystem.Common
{
    public interface IFileLoader
    {
        void LoadFile(string url, string path, OnProgress onProgress, Action<SimpleResponse> onResponse);
    }
}
