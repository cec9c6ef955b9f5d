// Unity stand-in: not the Unity engine, only the members that this repository calls.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Finishes at the start of the frame after the one that started it.
    /// </summary>
    public class AsyncOperation
    {
        private readonly Action _onFinish;

        public bool isDone { get; private set; }
        public float progress { get; private set; }

        internal AsyncOperation(Action onFinish = null)
        {
            _onFinish = onFinish;
            Engine.AddOperation(this);
        }

        internal void Finish()
        {
            _onFinish?.Invoke();
            progress = 1f;
            isDone = true;
        }
    }

    public class AssetBundleRequest : AsyncOperation
    {
        public Object asset { get; private set; }

        internal AssetBundleRequest(Object asset)
        {
            this.asset = asset;
        }
    }

    public class ResourceRequest : AsyncOperation
    {
        public Object asset { get; private set; }

        internal ResourceRequest(Object asset)
        {
            this.asset = asset;
        }
    }
}
