/*
 * Keeps a mosaic material's block size in step with the orthographic size of the assigned camera,
 * scaled to screen width.
 */
using UnityEngine;

namespace SyneNia
{
    public class MosaicScaleWithUtageCamZoom : MonoBehaviour
    {
        public Camera UtageCamera;
        public Material MosaicMat;
        private float preSize;
        void Update()
        {
            var size = UtageCamera.orthographicSize;
            if (MosaicMat != null && size != preSize) 
            {
                preSize = size;
                // Example: size 5 gives 305 - 150 = 155, and at 2160 pixels wide the ratio is 2,
                // so _BlockSize becomes 310. From about size 8.83 up, the value floors at 40
                // before scaling.
                var newSize = size * 30f;
                var blockSize = Mathf.Max(40f, 305f-newSize);
                var ratio = Screen.width / 1080f;
                blockSize *= ratio;
                MosaicMat.SetFloat("_BlockSize", blockSize);
            }
        }
    }
}
