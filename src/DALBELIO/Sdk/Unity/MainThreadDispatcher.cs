using System;
using System.Collections.Generic;
using UnityEngine;

namespace DALBELIO.Sdk.Unity
{
    /// <summary>
    /// Runs queued actions in Update on Unity's main thread. Actions added during the drain run in
    /// the same frame. An action that throws leaves the rest for the next frame.
    /// </summary>
    public class MainThreadDispatcher : MonoBehaviour
    {
        private Queue<Action> m_queue;
        private void Awake()
        {
            m_queue = new Queue<Action>();
        }

        private void Update()
        {
            while (m_queue.Count > 0)
            {
                var action = m_queue.Dequeue();
                action();
            }
        }

        public void Add(Action action)
        {
            m_queue.Enqueue(action);
        }
    }
}
