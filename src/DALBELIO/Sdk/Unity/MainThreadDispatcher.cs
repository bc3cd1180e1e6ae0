/*
 * Runs queued actions on Unity's main thread: Add may be called from any thread through the
 * concurrent queue. Each Update drains the whole queue, so an action added during the drain also
 * runs in the same frame.
 */
using System;
using System.Collections.Concurrent;
using UnityEngine;

namespace DALBELIO.Sdk.Unity
{
    public class MainThreadDispatcher : MonoBehaviour
    {
        private ConcurrentQueue<Action> m_queue;
        private void Awake()
        {
            m_queue = new ConcurrentQueue<Action>();
        }

        private void Update()
        {
            Action action;
            while (m_queue.TryDequeue(out action))
            {
                action();
            }
        }

        public void Add(Action action)
        {
            m_queue.Enqueue(action);
        }
    }
}
