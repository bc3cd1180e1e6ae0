using System;
using System.Collections.Generic;

using UnityEngine;

namespace GALDAVIA.Sdk.Unity
{
    public class MainThreadDispatcher : MonoBehaviour
    {
        /// <summary>
        /// 主執行緒工作佇列
        /// </summary>
        private Queue<Action> m_queue;

        /// <summary>
        /// On an active object, AddComponent runs Awake at once, so the queue exists before Init
        /// hands the dispatcher to the clients.
        /// </summary>
        private void Awake()
        {
            m_queue = new Queue<Action>();
        }

        /// <summary>
        /// Drains the whole queue each frame. An action added by a running action still runs in the
        /// same frame.
        /// </summary>
        private void Update()
        {
            while (m_queue.Count > 0)
            {
                m_queue.Dequeue()();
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
