// Stand-in for a page the Android side opens over the game (login, payment, web view): it stays
// open for a few frames, then the user closes it and its answer runs.
using System;
using UnityEngine;

namespace Device
{
    internal class DevicePage : MonoBehaviour
    {
        /// <summary>Frames a page stays open before the user closes it.</summary>
        private const int OpenFrames = 3;

        private int framesLeft = OpenFrames;
        private Action close;

        /// <summary>Pauses the app while the page is open; on close resumes it, then answers.</summary>
        internal static void Open(string name, Action answer)
        {
            EngineHost.Pause(true);
            new GameObject(name).AddComponent<DevicePage>().close = () =>
            {
                EngineHost.Pause(false);
                answer();
            };
        }

        private void Update()
        {
            if (close == null || --framesLeft > 0) return;
            var done = close;
            close = null;
            Destroy(gameObject);
            done();
        }
    }
}
