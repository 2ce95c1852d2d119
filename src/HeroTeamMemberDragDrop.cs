/*
 * Lets the player drag a hero card from a scrolling collection tray onto team slots, drag it back
 * onto the tray to remove it, or tap it to toggle its team membership. A drag starts undecided:
 * OnDrag adds up movement and then either picks the card up, if the movement is mostly upward or
 * there is no scroll panel, or hands the gesture to the parent ScrollRect. On pickup a clone is
 * spawned and its visible content is reparented under the team order window. From then on,
 * SetToMousePosition raycasts on each move to choose a slot and rebuild the preview team, while
 * Update eases the content toward that slot or toward the finger. OnEndDrag commits or removes the
 * hero, destroys the clone pieces and clears the window's shared PreventDraggingTeamMember flag,
 * which blocks other cards from starting a drag in the meantime.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System.Collections.Generic;

public partial class HeroTeamMemberDragDrop : MonoBehaviour, IPointerClickHandler, IPointerDownHandler, IPointerUpHandler, IDropHandler, IPointerEnterHandler, IPointerExitHandler, IDragHandler, IBeginDragHandler, IEndDragHandler
{
    /// <summary>
    /// Speed at which the item slides back into place after a drag.
    /// </summary>
    public float ReturnToDefaultSpeed = 10f;

    /// <summary>
    /// Cached from the tray item in OnBeginDrag; every team query uses it, and it is copied to the
    /// clone.
    /// </summary>
    private Archetype Archetype;
    // The item in the tray, and the copy that follows the finger while dragged.
    private HeroCollectionItem StaticCollectionItem;
    /// <summary>
    /// Created in PickUpItem and destroyed in OnEndDrag, so it is non-null only while a card is
    /// picked up.
    /// </summary>
    private HeroCollectionItem CloneCollectionItem;
    /// <summary>
    /// First child of whichever card is moving: the tray card's content before pickup, the clone's
    /// reparented content while dragging, and the tray card's content again after a fly-back, which
    /// Update then eases to local zero.
    /// </summary>
    private RectTransform Content;
    private ScrollRect ScrollPanel;
    /// <summary>
    /// True from OnBeginDrag until OnEndDrag; PickedUp and Scrolling are the two exclusive outcomes
    /// OnDrag chooses between.
    /// </summary>
    private bool StartedDragging;
    private bool PickedUp;
    private bool Scrolling;
    private Vector2 AccumulatedDelta;
    private Vector2 previous_pos;
    private Vector3 FingerPos;
    /// <summary>
    /// Lerp factor toward FingerPos, rising by 2 per second and clamped to 1, so after half a
    /// second the content sits exactly under the finger.
    /// </summary>
    private float FingerStrength;
    // The team slot under the finger, and where on it the hero would land.
    private NewHeroTeamItem DropTeamItem;
    private Transform DropTarget;
    private bool RemoveFromTeam;

    private void Awake()
    {
        StaticCollectionItem = gameObject.GetComponent<HeroCollectionItem>();
    }

    public void OnBeginDrag(PointerEventData data)
    {
        // Only one active drag at a time!
        if(FrontEnd.Instance.teamOrderWindow.PreventDraggingTeamMember == true)
        {
            return;
        }
        // Set before StartedDragging is checked, and cleared only at the end of OnEndDrag, so any
        // other card's OnBeginDrag returns early until this drag ends.
        FrontEnd.Instance.teamOrderWindow.PreventDraggingTeamMember = true;
        
        // Begin dragging
        if (!StartedDragging)
        {
            StartedDragging = true;
            AccumulatedDelta = Vector2.zero;
            PickedUp = false;
            Scrolling = false;
            
            // Compute data
            if(StaticCollectionItem)
            {
                // Find content
                Content = StaticCollectionItem.transform.GetChild(0) as RectTransform;
                Content.localPosition = Vector3.zero;   // Undo swing effect

                Archetype = StaticCollectionItem.Archetype;
                // The ScrollRect is looked for two levels up (item, container, scroll view). It is
                // told about the drag now, so it has the start of the gesture if OnDrag later
                // chooses scrolling.
                if(StaticCollectionItem.transform.parent && StaticCollectionItem.transform.parent.parent)
                {
                    ScrollPanel = StaticCollectionItem.transform.parent.parent.GetComponent<ScrollRect>();
                    if (ScrollPanel)
                        ScrollPanel.OnBeginDrag(data);
                }
            }
        }
    }

    /// <summary>
    /// Does nothing unless the card has an interactable Button; PickedUp then stays false and the
    /// next OnDrag decides again.
    /// </summary>
    void PickUpItem(PointerEventData data)
    {
        Button Btn = GetComponent<Button>();
        if (Btn && Btn.interactable == true)
        {
            // Spawn a clone for dragging
            GameObject clone_o = Instantiate(FrontEnd.Instance.teamOrderWindow.CollectionItemPrefab);
            CloneCollectionItem = clone_o.GetComponent<HeroCollectionItem>();
            CloneCollectionItem.Archetype = Archetype;

            Content = CloneCollectionItem.transform.GetChild(0) as RectTransform;
            // Starts the clone where the tray card sits, so the reparented content appears in
            // place rather than jumping.
            CloneCollectionItem.transform.position = StaticCollectionItem.transform.position;

            // Other
            FrontEnd.Instance.teamOrderWindow.DraggingTeamMember = Archetype;
            PickedUp = true;
            FingerStrength = 0.0f;
            DropTarget = null;

            // The true flag keeps the world position while the content is moved under the window
            // and drawn there; its scale is then reset to one.
            Content.transform.SetParent(FrontEnd.Instance.teamOrderWindow.transform, true);
            Content.localScale = Vector3.one;

            bool IsInTeam = FrontEnd.Instance.teamOrderWindow.IsInTeam(Archetype);
            
            previous_pos = data.position;
            // FingerStrength is still 0 here, so the lerp inside leaves the position unchanged and
            // only FingerPos is updated; Update does the easing afterwards.
            SetToMousePosition(data);

            Singleton<SoundManager>.Instance.PlaySound(SoundManager.ESound.CARD_GRAB);
        }
    }

    /// <summary>
    /// Recomputes DropTarget, DropTeamItem and RemoveFromTeam from scratch on every pointer move;
    /// the preview team is rebuilt only when the chosen slot changes.
    /// </summary>
    void SetToMousePosition(PointerEventData data)
    {
        if(CloneCollectionItem && Content && PickedUp)
        {
            previous_pos = data.position;

            NewHeroTeamItem LastDropTeamItem = DropTeamItem;

            // Compute drop target and drop team item
            DropTarget = null;
            DropTeamItem = null;
            RemoveFromTeam = false;

            List<RaycastResult> retData = new List<RaycastResult>();
            // Collects every UI hit under the pointer; the loop checks each one, and a later
            // matching slot overwrites an earlier one.
            EventSystem.current.RaycastAll(data, retData);

            foreach (RaycastResult result in retData)
            {
                if (result.gameObject == null)
                    continue;

                NewHeroTeamItem TeamItem = result.gameObject.GetComponent<NewHeroTeamItem>();
                
                if (TeamItem)
                {
                    // False when the dragged hero already occupies this very slot index, which
                    // keeps it from choosing its own empty slot.
                    bool canSwapWithSelf = true;
                    {
                        int SwapIndex;
                        bool SelfAlreadyInTeam = FrontEnd.Instance.teamOrderWindow.IsInTeam(Archetype);   // Still in default mode
                        if(SelfAlreadyInTeam) 
                        {
                            SwapIndex = FrontEnd.Instance.teamOrderWindow.GetTeamIndex(Archetype);
                            if (SwapIndex == TeamItem.Index)
                            {
                                canSwapWithSelf = false;
                            }
                        }
                    }

                    float CloseToNewHeroRadiusPixels = 90.0f; // This could be a lot lower if we update Island spinner widget to be at full scale at all times
                    float CloseToExistingHeroRadiusPixels = CloseToNewHeroRadiusPixels * 0.8f;
                    float CloseRadiusPixels;
                    {
                        // Picks 90 pixels when the preview team contains the hero and 72 (90 ×
                        // 0.8) when it does not.
                        var arch = FrontEnd.Instance.teamOrderWindow.PreviewTeam.Contains(Archetype);
                        if(arch)
                        {
                            CloseRadiusPixels = CloseToNewHeroRadiusPixels;
                        }
                        else
                        {
                            CloseRadiusPixels = CloseToExistingHeroRadiusPixels;
                        }
                    }

                    if (TeamItem.EmptyItems.activeSelf && canSwapWithSelf != false)    // Empty slots can take any hero
                    {
                        Vector2 localPoint = Vector2.zero;
                        bool AllowedZone = false;
                        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(TeamItem.EmptyItems.transform as RectTransform, data.position, data.pressEventCamera, out localPoint))
                        {
                            // Uses the larger axis distance, so the zone is a square around the
                            // pivot. For example, a local point of (60, -80) gives 80, which
                            // passes under 90 but fails under 72.
                            float test = Mathf.Max(Mathf.Abs(localPoint.x), Mathf.Abs(localPoint.y));
                            if (test < CloseRadiusPixels)
                            {
                                AllowedZone = true;
                            }
                        }

                        if (AllowedZone)
                        {
                            // A slot already showing this same archetype is not a new target.
                            if (TeamItem.Archetype == null || TeamItem.Archetype.Id != Archetype.Id)
                            {
                                bool dropped = false;
                                // Being inside the square is not enough: the empty-slot object
                                // itself must also be among the raycast hits.
                                foreach (RaycastResult test in retData)
                                {
                                    if (test.gameObject == TeamItem.EmptyItems)
                                    {
                                        dropped = true;
                                    }
                                }

                                if (dropped)
                                {
                                    DropTarget = TeamItem.EmptyItems.transform;
                                    DropTeamItem = TeamItem;
                                }
                            }
                        }
                    }
                    else if (TeamItem.HeroDetails.Icon.gameObject.activeSelf)   // Hero icon is active
                    {
                        Vector2 localPoint = Vector2.zero;
                        bool AllowedZone = false;
                        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(TeamItem.HeroDetails.Icon.transform as RectTransform, data.position, data.pressEventCamera, out localPoint))
                        {
                            float test = Mathf.Max(Mathf.Abs(localPoint.x), Mathf.Abs(localPoint.y));
                            if (test < CloseRadiusPixels)
                            {
                                AllowedZone = true;
                            }
                        }

                        if (AllowedZone)
                        {
                            bool dropped = false;
                            foreach(RaycastResult test in retData)
                            {
                                if(test.gameObject == TeamItem.HeroDetails.Icon.gameObject)
                                {
                                    dropped = true;
                                }
                            }

                            if (dropped)
                            {
                                DropTarget = TeamItem.HeroDetails.Icon.gameObject.transform;
                                DropTeamItem = TeamItem;
                            }
                        }
                    }
                }

                // Hovering the collection panel's first child marks the drag as a removal. A slot
                // hit in the same pass still wins, because OnEndDrag checks DropTeamItem first.
                if (result.gameObject == FrontEnd.Instance.teamOrderWindow.CollectionPanel.transform.GetChild(0).gameObject)
                {
                    // Pending removal...
                    {
                        RemoveFromTeam = true;
                    }
                }
            }

            // Preview
            if(LastDropTeamItem != DropTeamItem)
            {
                // Resetting first keeps the previews for successive slots from stacking.
                FrontEnd.Instance.teamOrderWindow.ResetPreviewTeam();
                if(DropTeamItem)
                {
                    // When the slot is occupied, space is always made there. The hero is dropped
                    // into the preview only if it is not yet in the team and the team is not
                    // complete; a hero already in the team only gets space made for it.
                    if(FrontEnd.Instance.teamOrderWindow.IsTeamSlotFilled(DropTeamItem.Index))
                    {
                        if(FrontEnd.Instance.teamOrderWindow.IsInTeam(Archetype))
                        {
                            FrontEnd.Instance.teamOrderWindow.MakeSpaceAtSlot(DropTeamItem.Index);
                        }
                        else if (!FrontEnd.Instance.teamOrderWindow.HasCompleteTeam())
                        {
                            FrontEnd.Instance.teamOrderWindow.MakeSpaceAtSlot(DropTeamItem.Index);
                            FrontEnd.Instance.teamOrderWindow.DropArchetypeIntoTeamSlot(DropTeamItem.Index, Archetype);
                        }
                        else
                        {
                            FrontEnd.Instance.teamOrderWindow.MakeSpaceAtSlot(DropTeamItem.Index);
                        }
                    }
                    else
                    {
                        FrontEnd.Instance.teamOrderWindow.DropArchetypeIntoTeamSlot(DropTeamItem.Index, Archetype);
                    }
                }
            }

            // With no slot to snap to, the content follows the finger's projected world point at
            // the current FingerStrength.
            if (DropTarget == null)
            {
                // Use fingerprint
                Vector3 worldPos;
                if (RectTransformUtility.ScreenPointToWorldPointInRectangle(Content, data.position, data.pressEventCamera, out worldPos))
                {
                    FingerPos = worldPos;
                    Content.position = Vector3.Lerp(Content.position, FingerPos, FingerStrength);
                }
            }
        }
    }

    /// <summary>
    /// Runs one of three modes each frame: snap to the drop slot, ease toward the finger, or slide
    /// back to local zero when nothing is picked up.
    /// </summary>
    private void Update()
    {
        if (Content)
        {
            if (PickedUp && CloneCollectionItem && StartedDragging)
            {
                if(DropTarget)
                {
                    RectTransform CanvasRect = FrontEnd.Instance.FrontEndCanvas.transform as RectTransform;

                    // Scales the icon's local offset by the canvas scale so the clone's icon, not
                    // its pivot, lands on the target. For example, an icon at (0, 40) on a canvas
                    // scaled 0.5 gives an offset of (0, 20).
                    Vector3 IconOffset = CloneCollectionItem.Icon.transform.localPosition;
                    IconOffset.x *= CanvasRect.localScale.x;
                    IconOffset.y *= CanvasRect.localScale.y;

                    Content.position = DropTarget.position - IconOffset;
                }
                else
                {
                    FingerStrength += Time.deltaTime * 2.0f;
                    FingerStrength = Mathf.Clamp01(FingerStrength);
                    Content.position = Vector3.Lerp(Content.position, FingerPos, FingerStrength);
                }
            }
            else
            {
                // Return to default position
                Content.localPosition = Vector3.Lerp(Content.localPosition, Vector3.zero, Time.deltaTime * ReturnToDefaultSpeed);
            }
        }
    }

    public void OnEndDrag(PointerEventData data)
    {
        if (StartedDragging)
        {
            // Confirm pick up
            if (PickedUp)
            {
                Singleton<SoundManager>.Instance.PlaySound(SoundManager.ESound.CARD_DROP);

                PickedUp = false;
                // Keeps the dragged content, because Content is repointed to the tray card in the
                // fly-back branch and the dragged piece must still be destroyed.
                RectTransform Temp = Content;

                // Drop
                if (DropTeamItem)
                {
                    FrontEnd.Instance.teamOrderWindow.DropArchetypeIntoTeamSlot(DropTeamItem.Index, Archetype); // Again for security
                    FrontEnd.Instance.teamOrderWindow.CommitPreviewTeam();
                }
                else
                {
                    // Fly back
                    Content = StaticCollectionItem.transform.GetChild(0) as RectTransform;

                    if (RemoveFromTeam)
                    {
                        FrontEnd.Instance.teamOrderWindow.RemoveArchetypeFromTeam(Archetype);
                        FrontEnd.Instance.teamOrderWindow.CommitPreviewTeam();

                        // After a removal the tray card snaps straight back to its place.
                        Content.localPosition = Vector3.zero;
                    }
                    else
                    {
                        // Otherwise the tray card's content starts where the dragged card was, and
                        // Update slides it home at ReturnToDefaultSpeed.
                        Content.position = Temp.position;
                    }
                }

                // Destroy clones
                Destroy(Temp.gameObject);
                // The content was reparented away from the clone, so the two objects are destroyed
                // separately.
                Destroy(CloneCollectionItem.gameObject);
            }
            else if(Scrolling)
            {
                if (ScrollPanel)
                    ScrollPanel.OnEndDrag(data);
            }
            // These resets run for pickup, scroll and undecided drags alike, freeing the shared
            // flag for the next drag.
            FrontEnd.Instance.teamOrderWindow.DraggingTeamMember = null;
            StartedDragging = false;
            FrontEnd.Instance.teamOrderWindow.PreventDraggingTeamMember = false;
        }
    }

    public void OnDrag(PointerEventData data)
    {
        if (StartedDragging)
        {
            if (PickedUp)
            {
                SetToMousePosition(data);
            }
            else if(Scrolling)
            {
                if (ScrollPanel)
                    ScrollPanel.OnDrag(data);
            }
            else
            {
                AccumulatedDelta += data.delta;
                // The direction is decided once the summed movement passes 1 pixel; until then
                // nothing moves.
                if (AccumulatedDelta.magnitude > 1.0f)
                {
                    Vector2 UpwardsVector = new Vector2(0.0f, 1.0f);
                    // Vector2.Angle returns 0 to 180 degrees from straight up. For example, (1, 4)
                    // gives about 14° and picks up, (3, 3) gives 45° and scrolls, and (0, -5)
                    // gives 180° and does neither, so the movement keeps adding up and is checked
                    // again on the next event.
                    float Angle = Mathf.Abs(Vector2.Angle(UpwardsVector, AccumulatedDelta));

                    bool canPickUp = true;
                    if (FrontEnd.Instance.teamOrderWindow)
                    {
                        // Pickup is also refused while the window is in preview mode; an upward
                        // drag then falls through to the scrolling branch.
                        canPickUp = FrontEnd.Instance.teamOrderWindow.CanPickUp(Archetype) && !FrontEnd.Instance.teamOrderWindow.PreviewMode;
                    }

                    // Without a scroll panel, a drag in any direction picks the card up, provided
                    // pickup is allowed.
                    if ((Angle < 45.0f || ScrollPanel == null) && canPickUp)   // Vertical drag
                    {
                        PickUpItem(data);
                    }
                    else if (Angle < 135.0f)                    // Horizontal drag
                    {
                        Scrolling = true;

                        if(ScrollPanel)
                            ScrollPanel.OnBeginDrag(data);
                    }
                }
            }
        }
    }

    public void OnDrop(PointerEventData data)
    {
    }

    public void OnPointerEnter(PointerEventData data)
    {
    }

    public void OnPointerExit(PointerEventData data)
    {
    }

    public void OnPointerDown(PointerEventData data)
    {
    }

    public void OnPointerUp(PointerEventData data)
    {
    }

    /// <summary>
    /// A tap toggles the hero: remove it if it is in the team, otherwise add it if the team has
    /// room. The sound plays even when the team is full and nothing changes, and taps are ignored
    /// in preview mode or while a drag is active.
    /// </summary>
    public void OnPointerClick(PointerEventData eventData)
    {
        if(FrontEnd.Instance.teamOrderWindow.PreviewMode)
        {
            return;
        }

        if (StaticCollectionItem && !StartedDragging)   // StartedDragging happens first 
        {
            Singleton<SoundManager>.Instance.PlaySound(SoundManager.ESound.BUTTON_GENERIC);
            
            if (FrontEnd.Instance.teamOrderWindow.IsInTeam(StaticCollectionItem.Archetype))
            {
                FrontEnd.Instance.teamOrderWindow.RemoveArchetypeFromTeam(StaticCollectionItem.Archetype);
            }
            else if (!FrontEnd.Instance.teamOrderWindow.HasCompleteTeam())
            {
                FrontEnd.Instance.teamOrderWindow.AddArchetypeToTeam(StaticCollectionItem.Archetype);
            }
        }
    }
}
