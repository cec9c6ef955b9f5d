/*
 * Tracks one cached asset and the references holding it, where each reference pairs a referrer
 * with an optional request key. AddReference skips references that match an existing one,
 * RemoveReference drops every match under the same rule, and IsFree decides whether anything live
 * still refers to the asset.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ZENRIVAN.ResourceSystem.ResourceProviders.ManifestResourceProvider
{
    class CachedAssetInfo
    {
        public string Key { get; private set; }
        public Object Asset { get; private set; }

        public List<ReferenceInfo> ReferenceInfos { get; private set; }

        public CachedAssetInfo(string key, Object asset, ReferenceInfo referenceInfo)
        {
            Key = key;
            Asset = asset;

            ReferenceInfos = new List<ReferenceInfo>();
            ReferenceInfos.Add(referenceInfo);
        }

        public bool IsFree()
        {
            if (ReferenceInfos.Count == 0)
                return true;

            // References whose referrer is null or disposed count as gone, but they stay in the
            // list.
            return ReferenceInfos.All(item => item.Referrer == null || item.Referrer.IsDisposed());
        }

        public bool ContainsReference(ReferenceInfo referenceInfo)
        {
            return ReferenceInfos.Any(item => IsSameReferenceInfos(referenceInfo, item));
        }

        public bool RemoveReferenceInfos(IReferrer referrer)
        {
            // The list is walked from the end because RemoveReference shrinks it during the loop.
            var lastIndex = ReferenceInfos.Count - 1;
            var isChanged = false;
            for (var i = lastIndex; i >= 0; i--)
            {
                var referenceInfo = ReferenceInfos[i];
                if (referenceInfo.Referrer == referrer)
                {
                    RemoveReference(referenceInfo);
                    isChanged = true;
                }
            }
            return isChanged;
        }

        public void RemoveReference(ReferenceInfo referenceInfo)
        {
            ReferenceInfos.RemoveAll(item => IsSameReferenceInfos(referenceInfo, item));
        }

        public void AddReference(ReferenceInfo referenceInfo)
        {
            if (ContainsReference(referenceInfo))
                return;
            ReferenceInfos.Add(referenceInfo);
        }

        private bool IsSameReferenceInfos(ReferenceInfo referenceInfo, ReferenceInfo myReferenceInfo)
        {
            if (referenceInfo.Referrer != myReferenceInfo.Referrer)
                return false;

            // A stored null request key also matches a request key equal to the asset's own key.
            // For example, a stored (R, null) matches an incoming (R, "hero") when Key is "hero".
            return myReferenceInfo.RequestKey == referenceInfo.RequestKey || (myReferenceInfo.RequestKey == null && referenceInfo.RequestKey == Key);
        }
    }
}
