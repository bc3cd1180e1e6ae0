/*
 * Holds actions until the app comes back from a pause. OnApplicationPause(false) drains the queue
 * in FIFO order, including actions added while it drains. The null check covers a pause event that
 * arrives before Awake has created the queue.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DALBELIO.Sdk.Unity {
    public class ResumeQueue : MonoBehaviour {
        private Queue<Action> m_queue;
        private void Awake()
        {
            m_queue = new Queue<Action>();
        }
        private void OnApplicationPause(bool pause)
        {
            if(m_queue != null && !pause)
            {
                while (m_queue.Count > 0)
                {
                    var action = m_queue.Dequeue();
                    action();
                }
            }
        }

        public void Add(Action action) {
            m_queue.Enqueue(action);
        }
    }
}
