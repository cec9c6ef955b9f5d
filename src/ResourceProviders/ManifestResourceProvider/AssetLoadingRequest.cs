/*
 * Describes one pending asset load: the lowercased asset key and the bundle it will be read from,
 * along with a queue priority.
 */
using ZENRIVAN.Common.Responses;
using ZENRIVAN.ResourceSystem.Infrastructure;
using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ZENRIVAN.ResourceSystem.ResourceProviders.ManifestResourceProvider
{
    class AssetLoadingRequest : LoadingRequest<Object>
    {
        public string AssetKey { get; private set; }
        public AssetBundle AssetBundle { get; private set; }

        /// <summary>
        /// Settable after construction because each later LoadAssets call for the same key
        /// overwrites it.
        /// </summary>
        public RequestPriority Priority { get; set; }

        public AssetLoadingRequest(string assetKey, AssetBundle assetBundle)
        {
            AssetKey = assetKey;
            AssetBundle = assetBundle;
        }
    }
}
