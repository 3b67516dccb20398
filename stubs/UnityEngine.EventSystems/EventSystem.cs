// Stand-in for UnityEngine.EventSystems (EventSystem, UIBehaviour, pointer events and handlers; Unity UI), written from the game's calls.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour { }

    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> enabledSystems = new List<EventSystem>();

        // The most recently enabled EventSystem that is still enabled, as in Unity.
        public static EventSystem current
        {
            // Here the last enabled system that is still enabled wins, whereas Unity's
            // EventSystem.current returns the first entry of its list, which is the earliest
            // enabled one unless a system was assigned through current's setter.
            get { return enabledSystems.Count > 0 ? enabledSystems[enabledSystems.Count - 1] : null; }
        }

        public int pixelDragThreshold = 10;

        void OnEnable()
        {
            enabledSystems.Remove(this);
            enabledSystems.Add(this);
        }

        void OnDisable() { enabledSystems.Remove(this); }
    }

    public abstract class BaseInputModule : UIBehaviour { }
    public class StandaloneInputModule : BaseInputModule { }
    public abstract class BaseRaycaster : UIBehaviour { }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public InputButton button { get; set; }
        public Vector2 position { get; set; }
        public Camera pressEventCamera { get; set; }
    }

    public interface IEventSystemHandler { }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
}
