using System;
using System.Collections.Generic;

using UnityEngine;

namespace GALDAVIA.Sdk.Unity
{
    /// <summary>
    /// 等候佇列
    /// </summary>
    public class ResumeQueue : MonoBehaviour
    {
        /// <summary>
        /// 等候回復佇列
        /// </summary>
        private Queue<Action> m_queue;

        private void Awake()
        {
            m_queue = new Queue<Action>();
        }

        /// <summary>
        /// All queued actions run when the app returns to the foreground. Actions added while the
        /// app stays in front wait for the next pause and resume.
        /// </summary>
        private void OnApplicationPause(bool pause)
        {
            // On Unity, OnApplicationPause(false) is trigged when then application setups on iOS Safari.
            if (m_queue != null && !pause)
            {
                while (m_queue.Count > 0)
                {
                    m_queue.Dequeue()();
                }
            }
        }

        /// <summary>
        /// 加入 Action 到等候回復佇列。
        /// </summary>
        /// <param name="action">執行項目</param>
        public void Add(Action action)
        {
            // Actions run at most once; they are removed from the queue as they run.
            m_queue.Enqueue(action);
        }
    }
}
