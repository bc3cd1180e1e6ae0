/*
 * Lets a UI object be dragged so it follows the mouse, moving only while the cursor is strictly
 * inside the screen.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace SyneNia.RENVIBEX
{
    public class DragGameObjectUGUI : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        private Vector3 initialpos;
        private Vector3 distance;

        public void OnBeginDrag(PointerEventData eventData)
        {
            initialpos = transform.position;
        }
        public void OnDrag(PointerEventData eventData)
        {
            if (Input.mousePosition.x < Screen.width
                && Input.mousePosition.x > 0
                && Input.mousePosition.y < Screen.height
                && Input.mousePosition.y > 0)
            {
                // initialpos + (mouse - initialpos) equals the mouse position, so the object is
                // placed at the cursor itself. On an edge pixel such as x = 0 the update is
                // skipped.
                distance = Input.mousePosition - initialpos;
                transform.position = initialpos + distance;
            }
        }
        public void OnEndDrag(PointerEventData eventData)
        {

        }

    }
}
