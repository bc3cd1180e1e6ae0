/*
 * Collects actions from any thread in a concurrent queue and runs them in Update on Unity's main
 * thread, in the order they were added.
 */
using System;
using System.Collections.Concurrent;

using UnityEngine;

namespace GALDAVIA.Sdk.Unity
{
    public class MainThreadDispatcher : MonoBehaviour
    {
        /// <summary>
        /// 主執行緒工作佇列
        /// </summary>
        private ConcurrentQueue<Action> m_queue;

        private void Awake()
        {
            m_queue = new ConcurrentQueue<Action>();
        }

        private void Update()
        {
            Action action;
            // The loop drains until empty, so actions added during draining run in the same frame.
            while (m_queue.TryDequeue(out action))
            {
                action();
            }
        }

        /// <summary>
        /// 加入主序列的 Action。
        /// </summary>
        /// <param name="action">執行項目</param>
        public void Add(Action action)
        {
            m_queue.Enqueue(action);
        }
    }
}
