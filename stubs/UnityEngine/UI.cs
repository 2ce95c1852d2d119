// Stand-in for the Unity engine: the UI (Canvas, CanvasGroup, CanvasRenderer, RectTransformUtility and
// namespace UnityEngine.UI: graphics, images, texts, buttons, toggles, sliders, scroll rects, input
// fields and layout groups). Rendering keeps its state and draws nothing; clicks, value changes and
// scrolling work. Every canvas is a screen-space overlay: a root canvas covers the screen, and a screen
// point is the world point with the same x and y.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        [SerializeField] string m_SortingLayerName = "Default";

        public string sortingLayerName
        {
            get { return m_SortingLayerName; }
            set { m_SortingLayerName = value; }
        }

        /// <summary>Fits the root canvases to the screen and lays out every active layout group.</summary>
        public static void ForceUpdateCanvases()
        {
            foreach (Canvas canvas in FindObjectsOfType<Canvas>())
            {
                canvas.FitToScreen();
            }
            foreach (HorizontalOrVerticalLayoutGroup group in FindObjectsOfType<HorizontalOrVerticalLayoutGroup>())
            {
                group.Arrange();
            }
        }

        void OnEnable()
        {
            FitToScreen();
        }

        /// <summary>A root canvas covers the screen: its world rectangle runs from (0, 0) to (Screen.width, Screen.height).</summary>
        void FitToScreen()
        {
            RectTransform rt = transform as RectTransform;
            if (rt == null || (transform.parent != null && transform.parent.GetComponentInParent<Canvas>() != null))
            {
                return;
            }
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(Screen.width, Screen.height);
            rt.localScale = Vector3.one;
            rt.rotation = Quaternion.identity;
            rt.position = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        [SerializeField] float m_Alpha = 1f;
        [SerializeField] bool m_Interactable = true;
        [SerializeField] bool m_BlocksRaycasts = true;

        public float alpha
        {
            get { return m_Alpha; }
            set { m_Alpha = value; }
        }

        public bool interactable
        {
            get { return m_Interactable; }
            set { m_Interactable = value; }
        }

        public bool blocksRaycasts
        {
            get { return m_BlocksRaycasts; }
            set { m_BlocksRaycasts = value; }
        }
    }

    public sealed class CanvasRenderer : Component
    {
        internal Mesh mesh;

        public void SetMesh(Mesh mesh)
        {
            this.mesh = mesh;
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>Where the ray through the screen point meets the rectangle's plane. Without a camera the
        /// ray runs along +z through (x, y), so the world point has the screen point's x and y.</summary>
        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector3.zero;
            Ray ray = cam != null ? cam.ScreenPointToRay(screenPoint) : new Ray(new Vector3(screenPoint.x, screenPoint.y, -100f), Vector3.forward);
            Vector3 normal = rect.rotation * Vector3.back;
            float denominator = Vector3.Dot(ray.direction, normal);
            if (Mathf.Abs(denominator) < 1e-6f)
            {
                return false;
            }
            float distance = Vector3.Dot(rect.position - ray.origin, normal) / denominator;
            if (distance <= 0f)
            {
                return false;
            }
            worldPoint = ray.GetPoint(distance);
            return true;
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out Vector3 worldPoint))
            {
                localPoint = rect.InverseTransformPoint(worldPoint);
                return true;
            }
            return false;
        }
    }
}

namespace UnityEngine.UI
{
    public interface IMaterialModifier
    {
        Material GetModifiedMaterial(Material baseMaterial);
    }

    /// <summary>
    /// Empty in this stub, unlike Unity's VertexHelper, which collects the vertices and indices
    /// that a graphic's mesh is built from.
    /// </summary>
    public class VertexHelper
    {
    }

    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform), typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        static Material s_DefaultUI;

        [SerializeField] protected Material m_Material;
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] bool m_RaycastTarget = true;
        UnityAction m_OnDirtyMaterialCallback;

        static Material DefaultMaterial
        {
            get
            {
                if (s_DefaultUI == null)
                {
                    s_DefaultUI = new Material(Shader.Find("UI/Default"));
                    s_DefaultUI.name = "Default UI Material";
                }
                return s_DefaultUI;
            }
        }

        public virtual Color color
        {
            get { return m_Color; }
            set
            {
                if (m_Color != value)
                {
                    m_Color = value;
                    SetVerticesDirty();
                }
            }
        }

        /// <summary>The material set on the graphic, else the shared default UI material.</summary>
        public virtual Material material
        {
            get { return m_Material != null ? m_Material : DefaultMaterial; }
            set
            {
                if (m_Material == value)
                {
                    return;
                }
                m_Material = value;
                SetMaterialDirty();
            }
        }

        public virtual bool raycastTarget
        {
            get { return m_RaycastTarget; }
            set { m_RaycastTarget = value; }
        }

        public RectTransform rectTransform
        {
            get { return transform as RectTransform; }
        }

        public CanvasRenderer canvasRenderer
        {
            get { return GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>(); }
        }

        public virtual void SetAllDirty()
        {
            SetVerticesDirty();
            SetMaterialDirty();
        }

        /// <summary>
        /// Empty in this stub. Unity's version marks the graphic for a vertex rebuild and calls its
        /// dirty-vertices callbacks. Here, color, sprite, fill and text changes only update the
        /// stored value.
        /// </summary>
        public virtual void SetVerticesDirty()
        {
        }

        /// <summary>Calls the callbacks registered with RegisterDirtyMaterialCallback (while active, as in Unity).</summary>
        public virtual void SetMaterialDirty()
        {
            if (IsActive())
            {
                m_OnDirtyMaterialCallback?.Invoke();
            }
        }

        public void RegisterDirtyMaterialCallback(UnityAction action)
        {
            m_OnDirtyMaterialCallback += action;
        }

        /// <summary>
        /// Empty here. Unity's default fills a quad covering the graphic's rectangle in its color.
        /// </summary>
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            SetAllDirty();
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
        public virtual void RecalculateMasking()
        {
            SetMaterialDirty();
        }
    }

    public class Image : MaskableGraphic
    {
        [SerializeField] Sprite m_Sprite;
        [SerializeField] float m_FillAmount = 1f;

        public Sprite sprite
        {
            get { return m_Sprite; }
            set
            {
                if (m_Sprite == value)
                {
                    return;
                }
                m_Sprite = value;
                SetAllDirty();
            }
        }

        public float fillAmount
        {
            get { return m_FillAmount; }
            set
            {
                float clamped = Mathf.Clamp01(value);
                if (m_FillAmount != clamped)
                {
                    m_FillAmount = clamped;
                    SetVerticesDirty();
                }
            }
        }
    }

    public class Text : MaskableGraphic
    {
        [SerializeField] protected string m_Text = string.Empty;

        public Text()
        {
        }

        public virtual string text
        {
            get { return m_Text; }
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    if (string.IsNullOrEmpty(m_Text))
                    {
                        return;
                    }
                    m_Text = string.Empty;
                    SetVerticesDirty();
                }
                else if (m_Text != value)
                {
                    m_Text = value;
                    SetVerticesDirty();
                }
            }
        }
    }

    public class Selectable : UIBehaviour, IPointerDownHandler
    {
        [SerializeField] bool m_Interactable = true;

        public bool interactable
        {
            get { return m_Interactable; }
            set
            {
                if (m_Interactable == value)
                {
                    return;
                }
                m_Interactable = value;
                EventSystem system = EventSystem.current;
                if (!value && system != null && system.currentSelectedGameObject == gameObject)
                {
                    system.SetSelectedGameObject(null);
                }
            }
        }

        /// <summary>Interactable, and no enabled CanvasGroup above (or on) it forbids interaction.</summary>
        public virtual bool IsInteractable()
        {
            // This stub's CanvasGroup has no ignoreParentGroups, so every enabled group up to the
            // root counts. In Unity, a group with that flag set ends the search.
            if (!m_Interactable)
            {
                return false;
            }
            for (Transform t = transform; t != null; t = t.parent)
            {
                foreach (CanvasGroup group in t.GetComponents<CanvasGroup>())
                {
                    if (group.enabled && !group.interactable)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>Pressing an interactable selectable selects it in the event system.</summary>
        public virtual void OnPointerDown(PointerEventData eventData)
        {
            // Any pointer button selects here. Unity's Selectable ignores presses that are not the
            // left button.
            if (IsInteractable() && EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(gameObject);
            }
        }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent
        {
        }

        [SerializeField] ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

        public ButtonClickedEvent onClick
        {
            get { return m_OnClick; }
            set { m_OnClick = value; }
        }

        /// <summary>Invokes onClick if the button is active, enabled and interactable.</summary>
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            // The event data is ignored, so any pointer button clicks. Unity's Button reacts only
            // to the left button.
            if (IsActive() && IsInteractable())
            {
                m_OnClick.Invoke();
            }
        }
    }

    public class Toggle : Selectable, IPointerClickHandler
    {
        [Serializable]
        public class ToggleEvent : UnityEvent<bool>
        {
        }

        [SerializeField] public ToggleEvent onValueChanged = new ToggleEvent();

        [SerializeField] bool m_IsOn;

        /// <summary>Setting a different value invokes onValueChanged.</summary>
        public bool isOn
        {
            get { return m_IsOn; }
            set
            {
                if (m_IsOn == value)
                {
                    return;
                }
                m_IsOn = value;
                onValueChanged.Invoke(m_IsOn);
            }
        }

        /// <summary>A click flips the toggle if it is active, enabled and interactable.</summary>
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            // Any pointer button flips the toggle here. Unity's Toggle responds only to the left
            // button.
            if (IsActive() && IsInteractable())
            {
                isOn = !isOn;
            }
        }
    }

    /// <summary>
    /// Unlike Unity's Slider, this stub has no drag or keyboard handling and no wholeNumbers
    /// rounding. Its value changes only through value, minValue and maxValue.
    /// </summary>
    public class Slider : Selectable
    {
        [Serializable]
        public class SliderEvent : UnityEvent<float>
        {
        }

        [SerializeField] float m_MinValue;
        [SerializeField] float m_MaxValue = 1f;
        [SerializeField] protected float m_Value;
        [SerializeField] SliderEvent m_OnValueChanged = new SliderEvent();

        public SliderEvent onValueChanged
        {
            get { return m_OnValueChanged; }
            set { m_OnValueChanged = value; }
        }

        /// <summary>Changing a limit clamps the value again (invoking onValueChanged if that moves it).</summary>
        public float minValue
        {
            get { return m_MinValue; }
            set
            {
                if (m_MinValue != value)
                {
                    m_MinValue = value;
                    Set(m_Value);
                }
            }
        }

        public float maxValue
        {
            get { return m_MaxValue; }
            set
            {
                if (m_MaxValue != value)
                {
                    m_MaxValue = value;
                    Set(m_Value);
                }
            }
        }

        public virtual float value
        {
            get { return m_Value; }
            set { Set(value); }
        }

        void Set(float input)
        {
            float clamped = Mathf.Clamp(input, m_MinValue, m_MaxValue);
            if (m_Value == clamped)
            {
                return;
            }
            m_Value = clamped;
            m_OnValueChanged.Invoke(clamped);
        }
    }

    /// <summary>Drags move the content within the view (clamped to the content's edges); after a drag the
    /// velocity carries it on and decays. Both axes scroll; the view is the scroll rect's own rectangle.</summary>
    public class ScrollRect : UIBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        const float DecelerationRate = 0.135f;

        [SerializeField] RectTransform m_Content;
        Vector2 m_Velocity;
        bool m_Dragging;
        Vector2 m_PointerStartLocalCursor;
        Vector2 m_ContentStartPosition;
        Vector2 m_PrevPosition;

        public RectTransform content
        {
            get { return m_Content; }
            set { m_Content = value; }
        }

        public Vector2 velocity
        {
            get { return m_Velocity; }
            set { m_Velocity = value; }
        }

        public float horizontalNormalizedPosition
        {
            get { return GetNormalizedPosition(0); }
            set { SetNormalizedPosition(value, 0); }
        }

        public float verticalNormalizedPosition
        {
            get { return GetNormalizedPosition(1); }
            set { SetNormalizedPosition(value, 1); }
        }

        RectTransform ViewRect
        {
            get { return (RectTransform)transform; }
        }

        public virtual void OnBeginDrag(PointerEventData eventData)
        {
            // A drag with any pointer button starts scrolling here. Unity's ScrollRect starts a
            // drag only with the left button.
            if (!IsActive() || m_Content == null)
            {
                return;
            }
            RectTransformUtility.ScreenPointToLocalPointInRectangle(ViewRect, eventData.position, eventData.pressEventCamera, out m_PointerStartLocalCursor);
            m_ContentStartPosition = m_Content.anchoredPosition;
            m_PrevPosition = m_ContentStartPosition;
            m_Dragging = true;
        }

        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!m_Dragging || !IsActive() || m_Content == null)
            {
                return;
            }
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(ViewRect, eventData.position, eventData.pressEventCamera, out Vector2 cursor))
            {
                return;
            }
            Vector2 position = m_ContentStartPosition + (cursor - m_PointerStartLocalCursor);
            // The content stops at its edges at once, like Unity's Clamped movement type. Unity's
            // default is Elastic, which lets the content overshoot and spring back.
            m_Content.anchoredPosition = position + CalculateOffset(position - m_Content.anchoredPosition);
        }

        public virtual void OnEndDrag(PointerEventData eventData)
        {
            m_Dragging = false;
        }

        protected override void OnDisable()
        {
            m_Dragging = false;
            m_Velocity = Vector2.zero;
            base.OnDisable();
        }

        void LateUpdate()
        {
            float dt = Time.unscaledDeltaTime;
            if (m_Content == null || dt <= 0f)
            {
                return;
            }
            if (m_Dragging)
            {
                Vector2 newVelocity = (m_Content.anchoredPosition - m_PrevPosition) / dt;
                m_Velocity = Vector2.Lerp(m_Velocity, newVelocity, dt * 10f);
            }
            else if (m_Velocity != Vector2.zero)
            {
                m_Velocity = m_Velocity * Mathf.Pow(DecelerationRate, dt);
                if (Mathf.Abs(m_Velocity.x) < 1f)
                {
                    m_Velocity.x = 0f;
                }
                if (Mathf.Abs(m_Velocity.y) < 1f)
                {
                    m_Velocity.y = 0f;
                }
                Vector2 position = m_Content.anchoredPosition + m_Velocity * dt;
                Vector2 offset = CalculateOffset(position - m_Content.anchoredPosition);
                if (offset.x != 0f)
                {
                    m_Velocity.x = 0f;
                }
                if (offset.y != 0f)
                {
                    m_Velocity.y = 0f;
                }
                m_Content.anchoredPosition = position + offset;
            }
            m_PrevPosition = m_Content.anchoredPosition;
        }

        /// <summary>The view's and the content's extents in the view's local space; content smaller than the
        /// view counts as view-sized, placed by its pivot (as Unity does).</summary>
        void GetBounds(out Vector2 viewMin, out Vector2 viewMax, out Vector2 contentMin, out Vector2 contentMax)
        {
            Rect view = ViewRect.rect;
            viewMin = view.min;
            viewMax = view.max;
            Vector3[] corners = new Vector3[4];
            m_Content.GetWorldCorners(corners);
            contentMin = new Vector2(float.MaxValue, float.MaxValue);
            contentMax = new Vector2(float.MinValue, float.MinValue);
            foreach (Vector3 corner in corners)
            {
                Vector2 p = ViewRect.InverseTransformPoint(corner);
                contentMin = new Vector2(Mathf.Min(contentMin.x, p.x), Mathf.Min(contentMin.y, p.y));
                contentMax = new Vector2(Mathf.Max(contentMax.x, p.x), Mathf.Max(contentMax.y, p.y));
            }
            Vector2 size = contentMax - contentMin;
            Vector2 center = (contentMin + contentMax) * 0.5f;
            Vector2 excess = (viewMax - viewMin) - size;
            if (excess.x > 0f)
            {
                center.x -= excess.x * (m_Content.pivot.x - 0.5f);
                size.x = viewMax.x - viewMin.x;
            }
            if (excess.y > 0f)
            {
                center.y -= excess.y * (m_Content.pivot.y - 0.5f);
                size.y = viewMax.y - viewMin.y;
            }
            contentMin = center - size * 0.5f;
            contentMax = center + size * 0.5f;
        }

        /// <summary>How far the content, moved by delta, must be pushed back so that it still covers the view.</summary>
        Vector2 CalculateOffset(Vector2 delta)
        {
            GetBounds(out Vector2 viewMin, out Vector2 viewMax, out Vector2 contentMin, out Vector2 contentMax);
            contentMin += delta;
            contentMax += delta;
            Vector2 offset = Vector2.zero;
            if (contentMin.x > viewMin.x)
            {
                offset.x = viewMin.x - contentMin.x;
            }
            else if (contentMax.x < viewMax.x)
            {
                offset.x = viewMax.x - contentMax.x;
            }
            if (contentMax.y < viewMax.y)
            {
                offset.y = viewMax.y - contentMax.y;
            }
            else if (contentMin.y > viewMin.y)
            {
                offset.y = viewMin.y - contentMin.y;
            }
            return offset;
        }

        static float Axis(Vector2 v, int axis)
        {
            return axis == 0 ? v.x : v.y;
        }

        float GetNormalizedPosition(int axis)
        {
            if (m_Content == null)
            {
                return 0f;
            }
            GetBounds(out Vector2 viewMin, out Vector2 viewMax, out Vector2 contentMin, out Vector2 contentMax);
            float hidden = Axis(contentMax - contentMin, axis) - Axis(viewMax - viewMin, axis);
            if (hidden <= 0.0001f)
            {
                return Axis(viewMin, axis) > Axis(contentMin, axis) ? 1f : 0f;
            }
            return (Axis(viewMin, axis) - Axis(contentMin, axis)) / hidden;
        }

        void SetNormalizedPosition(float value, int axis)
        {
            if (m_Content == null)
            {
                return;
            }
            GetBounds(out Vector2 viewMin, out Vector2 viewMax, out Vector2 contentMin, out Vector2 contentMax);
            float hidden = Axis(contentMax - contentMin, axis) - Axis(viewMax - viewMin, axis);
            float shift = Axis(viewMin, axis) - value * hidden - Axis(contentMin, axis);
            if (Mathf.Abs(shift) <= 0.01f)
            {
                return;
            }
            Vector2 position = m_Content.anchoredPosition;
            if (axis == 0)
            {
                position.x += shift;
                m_Velocity.x = 0f;
            }
            else
            {
                position.y += shift;
                m_Velocity.y = 0f;
            }
            m_Content.anchoredPosition = position;
        }
    }

    public class InputField : Selectable
    {
        public enum LineType { SingleLine = 0, MultiLineNewline = 2 }

        [Serializable]
        public class OnChangeEvent : UnityEvent<string>
        {
        }

        [SerializeField] protected string m_Text = string.Empty;
        [SerializeField] LineType m_LineType = LineType.SingleLine;
        [SerializeField] OnChangeEvent m_OnValueChanged = new OnChangeEvent();

        public OnChangeEvent onValueChanged
        {
            get { return m_OnValueChanged; }
            set { m_OnValueChanged = value; }
        }

        public LineType lineType
        {
            get { return m_LineType; }
            set { m_LineType = value; }
        }

        /// <summary>Setting a different text invokes onValueChanged.</summary>
        public string text
        {
            get { return m_Text; }
            set
            {
                // The text is stored unfiltered. Unity's InputField strips line breaks from a
                // single-line field and applies its character limit and validation. Here, lineType
                // is only stored.
                value = value ?? string.Empty;
                if (m_Text == value)
                {
                    return;
                }
                m_Text = value;
                m_OnValueChanged.Invoke(m_Text);
            }
        }
    }

    public class LayoutElement : UIBehaviour
    {
        /// <summary>
        /// Only stored: this stub's layout groups and LayoutUtility never read it, whereas Unity's
        /// layout system uses an element's minimum width.
        /// </summary>
        [SerializeField] float m_MinWidth = -1f;
        [SerializeField] float m_PreferredWidth = -1f;
        [SerializeField] float m_PreferredHeight = -1f;

        public virtual float minWidth
        {
            get { return m_MinWidth; }
            set { m_MinWidth = value; }
        }

        /// <summary>Used by the layout groups and LayoutUtility when 0 or more (-1: not set).</summary>
        public virtual float preferredWidth
        {
            get { return m_PreferredWidth; }
            set { m_PreferredWidth = value; }
        }

        public virtual float preferredHeight
        {
            get { return m_PreferredHeight; }
            set { m_PreferredHeight = value; }
        }
    }

    public abstract class LayoutGroup : UIBehaviour
    {
        [SerializeField] protected RectOffset m_Padding = new RectOffset();

        public RectOffset padding
        {
            get { return m_Padding; }
            set { m_Padding = value; }
        }
    }

    /// <summary>Stacks the active children from the top left, in sibling order, with padding and spacing.
    /// Children keep their size, except that a LayoutElement's preferred width or height is applied. The
    /// layout is redone when enabled, when the children, their sizes, the padding or the spacing change,
    /// and on LayoutRebuilder.ForceRebuildLayoutImmediate and Canvas.ForceUpdateCanvases.</summary>
    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        [SerializeField] protected float m_Spacing;
        /// <summary>
        /// Only stored: Arrange never reads it, whereas Unity's layout groups use it to spread
        /// children over spare width.
        /// </summary>
        [SerializeField] protected bool m_ChildForceExpandWidth = true;
        int lastLayout;

        public float spacing
        {
            get { return m_Spacing; }
            set { m_Spacing = value; }
        }

        public bool childForceExpandWidth
        {
            get { return m_ChildForceExpandWidth; }
            set { m_ChildForceExpandWidth = value; }
        }

        internal abstract bool IsVertical { get; }

        protected override void OnEnable()
        {
            base.OnEnable();
            Arrange();
        }

        void LateUpdate()
        {
            if (Signature() != lastLayout)
            {
                Arrange();
            }
        }

        List<RectTransform> ActiveChildren()
        {
            List<RectTransform> list = new List<RectTransform>();
            foreach (Transform child in transform.children)
            {
                if (child is RectTransform rt && child.gameObject.activeSelf)
                {
                    list.Add(rt);
                }
            }
            return list;
        }

        int Signature()
        {
            HashCode hash = new HashCode();
            hash.Add(m_Padding.left);
            hash.Add(m_Padding.right);
            hash.Add(m_Padding.top);
            hash.Add(m_Padding.bottom);
            hash.Add(m_Spacing);
            if (transform is RectTransform own)
            {
                hash.Add(own.rect.size);
            }
            foreach (RectTransform child in ActiveChildren())
            {
                hash.Add(child.GetInstanceID());
                hash.Add(child.rect.size);
            }
            return hash.ToHashCode();
        }

        internal void Arrange()
        {
            RectTransform own = transform as RectTransform;
            if (own == null)
            {
                return;
            }
            Rect area = own.rect;
            float pos = IsVertical ? m_Padding.top : m_Padding.left;
            foreach (RectTransform child in ActiveChildren())
            {
                Vector2 size = ApplyPreferredSize(child);
                Vector3 p = child.localPosition;
                if (IsVertical)
                {
                    p.x = area.xMin + m_Padding.left + size.x * child.pivot.x;
                    p.y = area.yMax - pos - size.y * (1f - child.pivot.y);
                    pos += size.y + m_Spacing;
                }
                else
                {
                    p.x = area.xMin + pos + size.x * child.pivot.x;
                    p.y = area.yMax - m_Padding.top - size.y * (1f - child.pivot.y);
                    pos += size.x + m_Spacing;
                }
                child.localPosition = p;
            }
            lastLayout = Signature();
        }

        static Vector2 ApplyPreferredSize(RectTransform child)
        {
            Vector2 size = child.rect.size;
            LayoutElement element = child.GetComponent<LayoutElement>();
            if (element != null && element.enabled)
            {
                if (element.preferredWidth >= 0f && element.preferredWidth != size.x)
                {
                    child.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, element.preferredWidth);
                    size.x = element.preferredWidth;
                }
                if (element.preferredHeight >= 0f && element.preferredHeight != size.y)
                {
                    child.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, element.preferredHeight);
                    size.y = element.preferredHeight;
                }
            }
            return size;
        }

        /// <summary>Along the group's axis: the children's preferred sizes plus spacing; across it: the
        /// largest one; padding added to both.</summary>
        internal float PreferredSize(int axis)
        {
            float sum = 0f;
            float max = 0f;
            List<RectTransform> children = ActiveChildren();
            foreach (RectTransform child in children)
            {
                float size = LayoutUtility.GetPreferredSize(child, axis);
                sum += size;
                max = Mathf.Max(max, size);
            }
            bool along = (axis == 1) == IsVertical;
            float padding = axis == 0 ? m_Padding.horizontal : m_Padding.vertical;
            return padding + (along ? sum + m_Spacing * Mathf.Max(0, children.Count - 1) : max);
        }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        internal override bool IsVertical
        {
            get { return false; }
        }
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        internal override bool IsVertical
        {
            get { return true; }
        }
    }

    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null)
            {
                return;
            }
            foreach (HorizontalOrVerticalLayoutGroup group in layoutRoot.GetComponentsInChildren<HorizontalOrVerticalLayoutGroup>())
            {
                if (group.enabled)
                {
                    group.Arrange();
                }
            }
        }
    }

    /// <summary>Preferred sizes: a LayoutElement's preferred size if set, else a layout group's content
    /// size, else the rectangle's size.</summary>
    public static class LayoutUtility
    {
        public static float GetPreferredWidth(RectTransform rect)
        {
            return GetPreferredSize(rect, 0);
        }

        public static float GetPreferredHeight(RectTransform rect)
        {
            return GetPreferredSize(rect, 1);
        }

        internal static float GetPreferredSize(RectTransform rect, int axis)
        {
            LayoutElement element = rect.GetComponent<LayoutElement>();
            if (element != null && element.enabled)
            {
                float preferred = axis == 0 ? element.preferredWidth : element.preferredHeight;
                if (preferred >= 0f)
                {
                    return preferred;
                }
            }
            HorizontalOrVerticalLayoutGroup group = rect.GetComponent<HorizontalOrVerticalLayoutGroup>();
            if (group != null && group.enabled)
            {
                return group.PreferredSize(axis);
            }
            return axis == 0 ? rect.rect.width : rect.rect.height;
        }
    }
}
