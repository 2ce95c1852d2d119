/*
 * Turns pointer input over a set of registered rectangles into reveal and click events. Each item
 * is revealed at most once, either when the segment between two successive drag positions crosses
 * its rect or when it is tapped. A tap on an already revealed item also fires its click action.
 * Clear must run before AddItem or any input, since it creates the item list. Taps while dragging
 * are ignored, and a tap that hits no item calls OnClickBG.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.EventSystems;

public partial class CardRevealHelper : MonoBehaviour,IDragHandler, IPointerClickHandler, IBeginDragHandler, IEndDragHandler
{
    public void Clear()
    {
        // Replaces the list, dropping earlier items, so indices restart at zero.
        items = new List<RevealableItem>();
    }

    public void AddItem(RectTransform r, System.Action on_reveal, System.Action on_click)
    {
        // The index is the item's position in the list at the moment it is added.
        items.Add(new RevealableItem(items.Count, r, on_reveal, on_click));
    }

    public partial class RevealableItem
    {
        public int index;

        public RectTransform rect;

        public System.Action OnClick;

        public System.Action OnReveal;

        /// <summary>
        /// Starts false; once set by Reveal it is never cleared, so OnReveal fires at most once per
        /// item.
        /// </summary>
        private bool revealed;

        public RevealableItem(int i, RectTransform r, System.Action on_reveal, System.Action on_click)
        {
            index = i;
            rect = r;
            OnClick = on_click;
            OnReveal = on_reveal;
        }

        public void Click()
        {
            // A click only reaches OnClick after the item has been revealed.
            if (revealed)
            {
                if (OnClick != null)
                    OnClick();
            }
        }

        public void Reveal()
        {
            if (!revealed)
            {
                revealed = true;
                if (OnReveal != null)
                    OnReveal();
            }
        }

    }

    public void OnBeginDrag(PointerEventData data)
    {
        Dragging = true;
        // The start point becomes the first end of the segment tested in OnDrag.
        PreviousDragPt = data.position;
    }
    public void OnDrag(PointerEventData data)
    {
        //rais raycasts
        for (int i = 0; i < items.Count; ++i)
        { 
            //convert to local space
            Vector2 pt1;
            Vector2 pt2;
            // Both points are mapped into each item's local space so the segment can be tested
            // against rect.rect, which uses that same space. Items where either mapping fails are
            // skipped.
            if(RectTransformUtility.ScreenPointToLocalPointInRectangle(items[i].rect,
               data.position, data.pressEventCamera,out pt1) &&
                RectTransformUtility.ScreenPointToLocalPointInRectangle(items[i].rect,
                PreviousDragPt, data.pressEventCamera, out pt2))
            {
                //raycast sements onto local rect
                if (SegmentIntersectRectangle(items[i].rect.rect, pt2, pt1))
                {
                    items[i].Reveal();
                }
            }
        }
        // Storing the current point makes the next call test only the movement since this one, so
        // fast swipes still hit items lying between events.
        PreviousDragPt = data.position;
    }
    public void OnEndDrag(PointerEventData data)
    {
        Dragging = false;
    }
    public void OnPointerClick(PointerEventData data)
    {
        // Clicks arriving while Dragging is set are ignored.
        if (!Dragging)
        {
            bool rs = false;
            for (int i = 0; i < items.Count; ++i)
            {
                //convert to local space
                Vector2 pt1;
                if (RectTransformUtility.ScreenPointToLocalPointInRectangle(items[i].rect,
                   data.position, data.pressEventCamera, out pt1))
                {
                    //raycast sements onto local rect
                    if (items[i].rect.rect.Contains(pt1))
                    {
                        items[i].Click();
                        // Click runs before Reveal, so the first tap on a hidden item only reveals
                        // it and a later tap fires OnClick.
                        items[i].Reveal();
                        // Every item under the point is handled, so overlapping items all react.
                        rs = true;
                    }
                }
            }
            if (!rs && OnClickBG != null)
                OnClickBG();
        }
    }

    //ray-rect intersection 
    //from https://gamedev.stackexchange.com/questions/18436/most-efficient-aabb-vs-ray-collision-algorithms

    bool SegmentIntersectRectangle(Rect r,Vector2 p1, Vector2 p2)
    {
        // Clips the segment's x span to the rectangle, finds the line's y values at the clipped
        // ends and checks them against the y span. Example: rect x 0..10, y 0..10, segment (-5,5)
        // to (5,15): x clips to 0..5, line y = x + 10 gives y 10..15, clipped to 10..10, so it
        // returns true.
        float min = p1.x;
        float max = p2.x;

        if (p1.x > p2.x)
        {
            min = p2.x;
            max = p1.x;
        }

        if (max > r.xMax)
            max = r.xMax;

        if (min < r.xMin)
            min = r.xMin;

        if (min > max) //If they do not intersect the bounds of the rectangle
            return false;

        float min_y = p1.y;
        float max_y = p2.y;

        float dx = p2.x - p1.x;

        // For a nearly vertical segment the slope would blow up, so the endpoints' own y values
        // are used instead.
        if (Mathf.Abs(dx) > 0.0000001f)
        {
            float a = (p2.y - p1.y) / dx;
            float b = p1.y - a * p1.x;
            min_y = a * min + b;
            max_y = a * max + b;

        }

        // A falling line gives min_y above max_y; swapping keeps the range ordered.
        if (min_y > max_y)
        {
            float tmp = max_y;
            max_y = min_y;
            min_y = tmp;
        }

        if (max_y > r.yMax)
            max_y = r.yMax;

        if (min_y < r.yMin)
            min_y = r.yMin;

        if (min_y > max_y) //If the Y's do not overlap
            return false;

        return true;
    }

    /// <summary>
    /// Called when a tap outside a drag hits no item; may be null.
    /// </summary>
    public System.Action OnClickBG;

    private List<RevealableItem> items;

    private bool Dragging;

    private Vector2 PreviousDragPt;
}
