/*
 * Lets a card in a scrollable list be either scrolled or lifted out and dropped on another card,
 * deciding this for each gesture. OnBeginDrag resets the gesture state and finds the enclosing
 * ScrollRect. OnDrag sums pointer movement and, once it passes 10 pixels, either picks the card up
 * or keeps passing events to the ScrollRect. While lifted, a clone under the CardManagement object
 * follows the pointer and the original is hidden; OnEndDrag destroys the clone or ends the scroll.
 * OnDrop, on the receiving object, finds the card under the pointer and hands both objects to
 * DropAction.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using System.Collections.Generic;
using UnityEngine.UI;

/// <summary>
/// Make card drag-able
/// </summary>
public partial class CardButtonDragAndDrop : MonoBehaviour, IDropHandler, IPointerEnterHandler, IPointerExitHandler, IDragHandler, IBeginDragHandler, IEndDragHandler
{
    /// <summary>
    /// Callback given the dragged object and the card it was dropped on; PickUpCard copies it onto
    /// the clone.
    /// </summary>
    private System.Action<GameObject, GameObject> dropAction;

    /// <summary>
    /// True once the gesture has become a card drag rather than a scroll of the list.
    /// </summary>
    private bool DraggingCard { get; set; }
    /// <summary>
    /// Set once a sideways move is seen; for the rest of the gesture the card cannot be lifted and
    /// events go to the scroll view.
    /// </summary>
    private bool disableDragging;
    /// <summary>
    /// Sum of pointer deltas since OnBeginDrag; its length decides when the gesture stops being a
    /// small jitter.
    /// </summary>
    private Vector2 accumulatedDelta;
    /// <summary>
    /// Nearest ScrollRect above the card, looked up at each drag start; when there is none, scroll
    /// forwarding is skipped.
    /// </summary>
    private ScrollRect ScrollPanel { get; set; }
    /// <summary>
    /// The floating copy that follows the pointer; exists only between PickUpCard and OnEndDrag.
    /// </summary>
    private GameObject clone;

    public System.Action<GameObject, GameObject> DropAction
    {
        get
        {
            return dropAction;
        }
        set
        {
            dropAction = value;
        }
    }

    public void OnBeginDrag(PointerEventData data)
    {
        // Per-gesture state is cleared so each drag decides afresh between scrolling and lifting.
        DraggingCard = false;
        disableDragging = false;
        accumulatedDelta = new Vector2();
        ScrollPanel = GetComponentInParent<ScrollRect>();
        if (ScrollPanel)
        {
            // Forwarded so the list can scroll if this gesture never becomes a card drag.
            ScrollPanel.OnBeginDrag(data);
        }
        if (Singleton<CardManagement>.Instance != null)
        {
            Singleton<CardManagement>.Instance.CardWasScrolled = false;
        }
    }

    private void PickUpCard(PointerEventData data)
    {
        CardButton button = GetComponent<CardButton>();
        button.levelAndXP.SetActive(false);
        // The clone carries this component too, so it needs the same DropAction; it is parented
        // without keeping world position and moved last so it draws above its siblings.
        clone = Instantiate(this.gameObject);
        clone.GetComponent<CardButtonDragAndDrop>().DropAction = this.DropAction;
        clone.transform.SetParent(Singleton<CardManagement>.Instance.transform, false);
        clone.transform.SetAsLastSibling();
        clone.GetComponent<CardButton>().CreateParticleEffect("Tap", false, true);

        // The original stays in the list but invisible, keeping its slot, until OnEndDrag sets
        // alpha back to 1.
        button.DesiredCardAlpha = 0.0f;

        SetToMousePosition(data);

        UIPulse pulser = clone.GetComponent<UIPulse>();
        if (pulser != null)
        {
            pulser.enabled = false;
        }
    }

    private void SetToMousePosition(PointerEventData data)
    {
        RectTransform cardRect = clone.transform.GetComponent<RectTransform>();
        Vector3 targetPos;
        // The clone moves only if the screen point maps onto the card's plane; otherwise it stays
        // where it was.
        if (RectTransformUtility.ScreenPointToWorldPointInRectangle(cardRect, data.position, data.pressEventCamera, out targetPos))
        {
            cardRect.position = targetPos;
        }
    }

    public void OnEndDrag(PointerEventData data)
    {
        // Only a lifted card owns a clone; otherwise the gesture was a scroll and ends on the
        // ScrollRect.
        if (DraggingCard)
        {
            if (Singleton<CardManagement>.Instance != null)
            {
                Singleton<CardManagement>.Instance.CardWasScrolled = false;
            }
            GameObject.Destroy(clone);
            CardButton button = GetComponent<CardButton>();
            button.DesiredCardAlpha = 1.0f;
            button.levelAndXP.SetActive(true);
        }
        else if (ScrollPanel)
        {
            ScrollPanel.OnEndDrag(data);
        }
    }

    public void OnDrag(PointerEventData data)
    {
        accumulatedDelta += data.delta;

        Vector2 upwardVector = new Vector2(0, 1);
        int horizAngleTolerance = 60;
        int dragThreshold = 10;
        // Vector2.Angle yields 0 to 180 degrees, so the test below holds for 60 to 120 degrees, a
        // mostly sideways move. Example: delta (12, 0) gives 90 and disables lifting; (0, 12)
        // gives 0 and lets the card be lifted.
        float angleBetweenDragAndUp = Mathf.Abs(Vector2.Angle(upwardVector, data.delta));
        int tolerance = dragThreshold;
        // Passing the threshold marks the gesture as moved for CardManagement, whether it ends as
        // a scroll or a drag.
        if (Singleton<CardManagement>.Instance != null && (accumulatedDelta.magnitude > tolerance))
        {
            Singleton<CardManagement>.Instance.CardWasScrolled = true;
        }
        if (accumulatedDelta.magnitude > dragThreshold && angleBetweenDragAndUp >= horizAngleTolerance)
        {
            if (angleBetweenDragAndUp >= (180 + horizAngleTolerance) || angleBetweenDragAndUp <= (180 - horizAngleTolerance))
            {
                disableDragging = true;
            }
        }

        if (DraggingCard)
        {
            SetToMousePosition(data);
        }
        else if (!disableDragging && accumulatedDelta.magnitude > dragThreshold)
        {
            DraggingCard = true;
            PickUpCard(data);
            // Runs again now that DraggingCard is true, so the clone is placed at the pointer in
            // this same event.
            OnDrag(data);
        }
        else if (ScrollPanel)
        {
            // Below the threshold, or after a sideways move, the list scrolls; e.g. an accumulated
            // (5, 5) is about 7.07 pixels, still under 10.
            ScrollPanel.OnDrag(data);
        }
    }

    public void OnDrop(PointerEventData data)
    {
        // get all things beneath the pointer
        List<RaycastResult> results = new List<RaycastResult>();
        EventSystem.current.RaycastAll(data, results);

        GameObject target = null;

        // find the first other card beneath the pointer
        foreach (RaycastResult result in results)
        {
            // sometimes it's null, no idea why
            if (result.gameObject != null
                && result.gameObject.transform.parent != null
                && result.gameObject.transform.parent.parent != null
                && result.gameObject.transform.parent.parent.parent != null
                && result.gameObject.transform.parent.parent.parent.gameObject != this.gameObject
                && result.gameObject.transform.parent.parent.parent.GetComponent<CardButton>() != null
                && result.gameObject.transform.parent.parent.parent.GetComponent<CardButtonDragAndDrop>() != null)
            {
                // A hit counts when its object sits three levels below a card object; the first
                // such card other than this one ends the search, and if its drag component is
                // disabled the drop has no target.
                target = result.gameObject.transform.parent.parent.parent.gameObject;
                if (target.GetComponent<CardButtonDragAndDrop>() == null || !target.GetComponent<CardButtonDragAndDrop>().enabled)
                {
                    target = null;
                }
                break;
            }
        }

        if (target != null && DropAction != null)
        {
            CardButton button = target.GetComponent<CardButton>();
            if (button)
            {
                AudioSource.PlayClipAtPoint(button.DropSound, button.transform.position);
            }
            // pointerDrag is the object where the drag began, so the handler receives the source
            // and the target card.
            DropAction(data.pointerDrag, target);
        }

    }

    public void OnPointerEnter(PointerEventData data)
    {

    }

    public void OnPointerExit(PointerEventData data)
    {

    }
}
