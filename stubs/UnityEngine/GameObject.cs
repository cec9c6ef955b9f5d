// Unity stand-in: not the Unity engine, only the members that this repository calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        private readonly List<MonoBehaviour> _components = new List<MonoBehaviour>();

        public GameObject(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// The component's Update runs every frame from now on, until it is destroyed.
        /// </summary>
        public T AddComponent<T>() where T : MonoBehaviour
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            component.name = name;
            lock (_components)
                _components.Add(component);
            Engine.AddBehaviour(component);
            return component;
        }

        public T GetComponent<T>()
        {
            lock (_components)
                return _components.Where(component => component != null).OfType<T>().FirstOrDefault();
        }

        internal void DestroyComponents()
        {
            lock (_components)
                _components.ForEach(Destroy);
        }
    }
}
