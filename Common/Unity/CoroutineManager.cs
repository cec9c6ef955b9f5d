using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace ZENRIVAN.Common.Unity
{
    /// <summary>
    /// Takes actions and coroutines from any thread and runs them on the main thread, in the order
    /// they came, at its next Update.
    /// </summary>
    public class CoroutineManager : SingletonBehavior<CoroutineManager>
    {
        private readonly Queue<Action> _actions = new Queue<Action>();

        public void Dispatch(Action action)
        {
            lock (_actions)
                _actions.Enqueue(action);
        }

        public void StartCoroutineInMainThread(IEnumerator coroutine)
        {
            Dispatch(() => StartCoroutine(coroutine));
        }

        private void Update()
        {
            // Actions dispatched while these run wait for the next frame.
            Action[] actions;
            lock (_actions)
            {
                actions = _actions.ToArray();
                _actions.Clear();
            }

            foreach (var action in actions)
            {
                try
                {
                    action();
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                }
            }
        }
    }
}
