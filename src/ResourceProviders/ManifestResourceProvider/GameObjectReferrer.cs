using UnityEngine;

namespace ZENRIVAN.ResourceSystem.ResourceProviders.ManifestResourceProvider
{
    /// <summary>
    /// A referrer that lives on a GameObject and is disposed once that GameObject is destroyed.
    /// </summary>
    public class GameObjectReferrer : MonoBehaviour, IReferrer
    {
        /// <summary>
        /// A GameObject keeps one referrer, so every load made for it holds the same reference. A
        /// missing or destroyed GameObject has none.
        /// </summary>
        public static GameObjectReferrer Create(GameObject gameObject)
        {
            if (gameObject == null)
                return null;

            var referrer = gameObject.GetComponent<GameObjectReferrer>();
            if (referrer == null)
                referrer = gameObject.AddComponent<GameObjectReferrer>();

            return referrer;
        }

        public bool IsDisposed()
        {
            return this == null;
        }
    }
}
