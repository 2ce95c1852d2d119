// Stand-in for the Unity engine: namespace UnityEngine.EventSystems (UIBehaviour, EventSystem, event
// data, the pointer and drag handler interfaces, ExecuteEvents). There is no input module: the host or
// the game sends events with ExecuteEvents.Execute or by calling the handlers. EventSystem.RaycastAll
// hit-tests UI graphics against their rectangles, with screen points equal to world points.
using System;
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    /// <summary>
    /// Dispatches events to a GameObject's handler components through ExecuteEvents.Execute and
    /// hit-tests graphics for EventSystem; each EventSystem joins a shared static list when enabled
    /// and leaves it when disabled, so current is the earliest-enabled one still enabled.
    /// </summary>
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void Start() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }

        public virtual bool IsActive()
        {
            return isActiveAndEnabled;
        }
    }

    public abstract class AbstractEventData
    {
        protected bool m_Used;

        public virtual bool used
        {
            get { return m_Used; }
        }

        public virtual void Reset()
        {
            m_Used = false;
        }
    }

    public class BaseEventData : AbstractEventData
    {
        /// <summary>
        /// The event system is ignored here; Unity keeps it for the data's input module and
        /// selection.
        /// </summary>
        public BaseEventData(EventSystem eventSystem)
        {
        }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }

        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public GameObject pointerDrag { get; set; }

        /// <summary>Always null: every canvas is a screen-space overlay, where screen and world points agree.</summary>
        public Camera pressEventCamera
        {
            get { return null; }
        }
    }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
    }

    public interface IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IDropHandler : IEventSystemHandler { void OnDrop(PointerEventData eventData); }

    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

        static readonly EventFunction<IPointerClickHandler> s_PointerClickHandler =
            (handler, eventData) => handler.OnPointerClick((PointerEventData)eventData);

        public static EventFunction<IPointerClickHandler> pointerClickHandler
        {
            get { return s_PointerClickHandler; }
        }

        /// <summary>Calls the functor on each active and enabled component of target that implements T
        /// (exceptions are logged); says whether there was one.</summary>
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            if (target == null || !target.activeInHierarchy)
            {
                return false;
            }
            List<T> handlers = new List<T>();
            foreach (Component c in target.GetComponents<Component>())
            {
                if (c is T handler && !(c is Behaviour b && !b.isActiveAndEnabled))
                {
                    handlers.Add(handler);
                }
            }
            foreach (T handler in handlers)
            {
                try
                {
                    functor(handler, eventData);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            return handlers.Count > 0;
        }
    }

    /// <summary>
    /// Empty in this stub, unlike Unity's EventTrigger, which holds entries and runs them from
    /// pointer and drag events.
    /// </summary>
    public class EventTrigger : MonoBehaviour
    {
    }

    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> systems = new List<EventSystem>();
        GameObject selected;

        /// <summary>The first enabled event system.</summary>
        public static EventSystem current
        {
            get { return systems.Count > 0 ? systems[0] : null; }
        }

        public GameObject currentSelectedGameObject
        {
            get { return selected; }
        }

        public void SetSelectedGameObject(GameObject selected)
        {
            // Only stores the object; Unity also sends deselect and select events to the old and
            // new objects.
            this.selected = selected;
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            systems.Add(this);
        }

        protected override void OnDisable()
        {
            systems.Remove(this);
            base.OnDisable();
        }

        /// <summary>The active raycast-target graphics under the pointer, topmost (drawn last) first;
        /// graphics under a CanvasGroup that does not block raycasts are left out.</summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            List<Graphic> inOrder = new List<Graphic>();
            // Every root is searched with no Canvas or GraphicRaycaster needed, unlike Unity,
            // which hits only graphics of canvases that have a GraphicRaycaster.
            foreach (GameObject go in GameObject.All.ToArray())
            {
                if (!go.destroyed && go.transform.parent == null)
                {
                    CollectGraphics(go.transform, inOrder);
                }
            }
            for (int i = inOrder.Count - 1; i >= 0; i--)
            {
                Graphic g = inOrder[i];
                if (RectTransformUtility.ScreenPointToLocalPointInRectangle(g.rectTransform, eventData.position, null, out Vector2 local)
                    && g.rectTransform.rect.Contains(local) && BlocksRaycasts(g.transform))
                {
                    raycastResults.Add(new RaycastResult { gameObject = g.gameObject });
                }
            }
        }

        static void CollectGraphics(Transform t, List<Graphic> found)
        {
            if (!t.gameObject.activeInHierarchy)
            {
                return;
            }
            foreach (Graphic g in t.gameObject.GetComponents<Graphic>())
            {
                if (g.enabled && g.raycastTarget && g.rectTransform != null)
                {
                    found.Add(g);
                }
            }
            foreach (Transform child in t.children)
            {
                CollectGraphics(child, found);
            }
        }

        static bool BlocksRaycasts(Transform t)
        {
            for (; t != null; t = t.parent)
            {
                foreach (CanvasGroup group in t.gameObject.GetComponents<CanvasGroup>())
                {
                    if (group.enabled && !group.blocksRaycasts)
                    {
                        return false;
                    }
                }
            }
            return true;
        }
    }
}
