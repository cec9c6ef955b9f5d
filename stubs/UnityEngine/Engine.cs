// Unity stand-in: not the Unity engine. This type exists only in the stand-in: the host's main
// loop calls RunFrame once a frame, as Unity's player loop would.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// One engine per process: its live behaviours, running coroutines and pending operations.
    /// </summary>
    public static class Engine
    {
        private static readonly object _lock = new object();
        private static readonly List<MonoBehaviour> _behaviours = new List<MonoBehaviour>();
        private static readonly List<KeyValuePair<MonoBehaviour, IEnumerator>> _coroutines = new List<KeyValuePair<MonoBehaviour, IEnumerator>>();
        private static readonly List<AsyncOperation> _operations = new List<AsyncOperation>();

        /// <summary>
        /// Runs one frame: the operations started before it finish, then Update of each live
        /// MonoBehaviour, then one step of each coroutine that was running when the frame began.
        /// </summary>
        public static void RunFrame()
        {
            AsyncOperation[] operations;
            MonoBehaviour[] behaviours;
            KeyValuePair<MonoBehaviour, IEnumerator>[] coroutines;
            lock (_lock)
            {
                coroutines = _coroutines.ToArray();
                operations = _operations.ToArray();
                _operations.Clear();
                _behaviours.RemoveAll(behaviour => behaviour == null);
                behaviours = _behaviours.ToArray();
            }

            foreach (var operation in operations)
                operation.Finish();

            foreach (var behaviour in behaviours)
            {
                var update = behaviour.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                try
                {
                    update?.Invoke(behaviour, null);
                }
                catch (TargetInvocationException exception)
                {
                    Debug.LogException(exception.InnerException);
                }
            }

            foreach (var coroutine in coroutines)
            {
                if (!Step(coroutine.Key, coroutine.Value))
                {
                    lock (_lock)
                        _coroutines.Remove(coroutine);
                }
            }
        }

        internal static void AddBehaviour(MonoBehaviour behaviour)
        {
            lock (_lock)
                _behaviours.Add(behaviour);
        }

        internal static void AddOperation(AsyncOperation operation)
        {
            lock (_lock)
                _operations.Add(operation);
        }

        /// <summary>
        /// The first step runs at once, as in Unity; the rest run one a frame.
        /// </summary>
        internal static void StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (!Step(owner, routine))
                return;

            lock (_lock)
                _coroutines.Add(new KeyValuePair<MonoBehaviour, IEnumerator>(owner, routine));
        }

        /// <returns>False once the coroutine has ended, failed or lost its owner</returns>
        private static bool Step(MonoBehaviour owner, IEnumerator routine)
        {
            if (owner == null)
                return false;

            try
            {
                return routine.MoveNext();
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
                return false;
            }
        }
    }
}
