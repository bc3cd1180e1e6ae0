// Stand-in for the Unity engine: the UI types the code names (Button, Text) and the EventSystems
// drag interfaces with PointerEventData.

namespace UnityEngine.UI
{
    public class Button : MonoBehaviour { }

    public class Text : MonoBehaviour { }
}

namespace UnityEngine.EventSystems
{
    public interface IBeginDragHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler { void OnEndDrag(PointerEventData eventData); }

    public class EventSystem : MonoBehaviour { }

    public class PointerEventData
    {
        public PointerEventData(EventSystem eventSystem) { }
    }
}
