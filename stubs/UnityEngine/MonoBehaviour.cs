// Unity stand-in: not the Unity engine, only the members that this repository calls.
using System.Collections;

namespace UnityEngine
{
    /// <summary>
    /// A script on a GameObject; the engine calls its Update method, public or not, each frame.
    /// </summary>
    public class MonoBehaviour : Object
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Engine.StartCoroutine(this, routine);
            return new Coroutine();
        }
    }

    public sealed class Coroutine
    {
        internal Coroutine()
        {
        }
    }
}
