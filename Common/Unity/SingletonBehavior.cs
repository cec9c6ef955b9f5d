using UnityEngine;

namespace ZENRIVAN.Common.Unity
{
    /// <summary>
    /// One behaviour of its type, whose GameObject is made on first use from any thread.
    /// </summary>
    public abstract class SingletonBehavior<T> : MonoBehaviour where T : SingletonBehavior<T>
    {
        private static readonly object _lock = new object();
        private static T _instance;

        public static T Instance
        {
            get
            {
                lock (_lock)
                {
                    if (_instance == null)
                        _instance = new GameObject(typeof(T).Name).AddComponent<T>();

                    return _instance;
                }
            }
        }
    }
}
