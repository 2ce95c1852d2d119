/*
 * Turns dragging a combat card into aiming it at combatants and playing it on release. OnBeginDrag
 * checks that the card may be dragged and its owner is ready, lifts it under the owner's card UI,
 * and puts a group marker at the centroid of the card's legal targets. OnDrag and
 * SetToMousePosition move the card and raycast for the combatant under the pointer, switching
 * between group and individual targeting through SetTarget. Update eases the grab offset and scale
 * each frame and may draw a targeting line. OnEndDrag plays the card if a target is held,
 * otherwise puts it back, then clears all markers; pointer down and up open the card's info box
 * for a tap.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public partial class CardButtonMovement : MonoBehaviour, IPointerClickHandler, IPointerDownHandler, IPointerUpHandler, IDropHandler, IPointerEnterHandler, IPointerExitHandler, IDragHandler, IBeginDragHandler, IEndDragHandler
{
    public void OnBeginDrag(PointerEventData data)
    {
        // This list is created once and reused across drags, while TargetInfo and CurrentTargets
        // are replaced for every drag.
        if (TargetIndividualEffects == null)
        {
            TargetIndividualEffects = new List<GameObject>();
        }

        TargetInfo = new List<InfoItemTargeting>();
        CurrentTargets = new List<Combatant>();

        // tell the action debugger we're making a new CardInstance
        if (ActionDebugger.IsActive())
        {
            // A card instance is opened in the action debugger on every drag attempt, before any
            // of the checks below.
            ActionDebugger.Instance.CreateCardInstance();
        }
        CardButton button = GetComponent<CardButton>();
        Button unityButton = GetComponent<Button>();
        // Only an interactable card with an owner and dragging not disabled can be aimed;
        // otherwise group stays null and OnDrag and OnEndDrag leave the card alone.
        if (button && button.Card && button.Card.Owner && unityButton && unityButton.interactable && !button.DisableDrag)
        {
            Card = button.Card;
            Combatant = button.Card.Owner;
            // Only one card per owner's card UI may be dragged at a time.
            if (Combatant.CardUI == null || Combatant.CardUI.DraggedCard == null)
            {
                // Marks the press as a drag so OnPointerUp does not open the info box, even when
                // the owner is not ready and the card is never lifted.
                Dragged = true;
                if (Combatant.CardUI && (Game.Instance.IsCombatantReadyToPlayCard(Combatant) || ActionDebugger.IsActive()))
                {
                    Combatant.CardUI.DraggedCard = Card;
                }
                if (InfoBoxUI.Instance)
                {
                    InfoBoxUI.Instance.Close();
                }

                button.CreateParticleEffect("Tap", false, false);

                // Lifting and aiming happen only when the owner may play a card now or the action
                // debugger is active.
                if (Game.Instance.IsCombatantReadyToPlayCard(Combatant) || ActionDebugger.IsActive())
                {
                    if (Game.Instance.GameManager)
                    {
                        Game.Instance.GameManager.PreviewCardTiming(Combatant);
                    }
                    Combatant.SetPlayerTurnInfoVisible(false);
                    group = this.gameObject;
                    if (Game.Instance)
                    {
                        CachedParent = group.transform.parent;

                        if (!ActionDebugger.IsActive())
                        {
                            // World position is kept so the card does not jump; CachedParent is
                            // where OnEndDrag returns it when nothing was targeted.
                            group.transform.SetParent(Combatant.CardUI.transform, true);
                        }
                    }
                    movement = Vector2.zero;
                    previous_pos = data.position;
                    FingerOffset = Vector2.zero;

                    RectTransform button_transform = button.transform as RectTransform;
                    RectTransform canvas_rect = Game.Instance.MainCanvas.transform as RectTransform;
                    // FingerOffset is where the press landed in the card's local space, then
                    // multiplied by the main canvas scale; e.g. a local (20, -10) on a canvas
                    // scaled 0.5 becomes (10, -5).
                    if (RectTransformUtility.ScreenPointToLocalPointInRectangle(button_transform, data.position, data.pressEventCamera, out FingerOffset))
                    {
                        FingerOffset = new Vector2(FingerOffset.x * canvas_rect.localScale.x, FingerOffset.y * canvas_rect.localScale.y);
                    }

                    SetToMousePosition(data);

                    Target = null;
                    PrimaryTargetingEffect = button.Card.GetPrimaryEffect();
                    if (PrimaryTargetingEffect)
                    {
                        List<Combatant> potentialCombatantTargets = PrimaryTargetingEffect.GetPotentialCombatantTargets(Combatant);
                        if (Card.CardType == Card.ECardType.Attack || Card.CardType == Card.ECardType.DeBuff)
                        {
                            // For attacks and debuffs, combatants the game says the owner cannot
                            // target are dropped from the list.
                            potentialCombatantTargets.RemoveAll((Combatant x) => { return !Game.Instance.CanEnemyBeTargeted(Card.Owner, x); });
                        }
                        GroupTargetPos = Vector3.zero;
                        foreach (Combatant combat in potentialCombatantTargets)
                        {
                            GroupTargetPos += combat.Performer.transform.position;
                        }
                        if (potentialCombatantTargets.Count > 0)
                        {
                            // The group marker sits at the average of the targets' performer
                            // positions; e.g. performers at (0,0,0) and (4,2,0) give (2,1,0). With
                            // no targets no marker is placed.
                            GroupTargetPos /= potentialCombatantTargets.Count;

                            TargetGroup(GroupTargetPos);
                        }
                    }
                    else
                    {
                        Debug.LogError("Card does not have any targeting effects! " + Card.Title);
                    }
                }
            }
        }
    }
    /// <summary>
    /// Switches to group targeting: removes individual markers, fades every combatant's
    /// strengths-and-weaknesses display over 0.2 seconds, clears timeline highlights, creates the
    /// group marker for this card type if there is none, and moves it to pos.
    /// </summary>
    private void TargetGroup(Vector3 pos)
    {
        foreach (var item in TargetIndividualEffects)
        {
            ShutdownEffect(item);
        }
        TargetIndividualEffects.Clear();

        foreach (var item in Game.Instance.Combatants)
        {
            if (item.UI)
            {
                item.UI.StrengthsAndWeaknessesFader.FadeOut(0.2f);
            }
        }

        if (Game.Instance.TimeLineUI)
        {
            Game.Instance.TimeLineUI.ClearHighlighting();
        }

        // add group effect
        if (TargetGroupEffect == null && Game.Instance && Game.Instance.TargetGroupPrefabs[(int)Card.CardType])
        {
            var targetPref = Game.Instance.TargetGroupPrefabs[(int)Card.CardType];
            TargetGroupEffect = GameObject.Instantiate(targetPref);
        }
        if (TargetGroupEffect)
        {
            TargetGroupEffect.transform.position = pos;
        }
    }

    /// <summary>
    /// Switches to individual targeting by clearing markers, fades and highlights, and may remove
    /// the group marker.
    /// </summary>
    private void TargetIndividuals(List<Combatant> targets)
    {
        // Multi and random effects mark the whole side, so once markers exist, moving between its
        // members leaves them as they are.
        if (PrimaryTargetingEffect.TargetMode == Targeting.ETargetMode.Multi || PrimaryTargetingEffect.IsRandom())
        {
            if (TargetIndividualEffects.Count > 0)
            {
                //already created target particles

                // we have created the target particles, no need to continue
                return;
            }
        }

        foreach (var item in TargetIndividualEffects)
        {
            ShutdownEffect(item);
        }
        TargetIndividualEffects.Clear();

        foreach (var item in Game.Instance.Combatants)
        {
            if (item.UI)
            {
                item.UI.StrengthsAndWeaknessesFader.FadeOut(0.2f);
            }
        }

        if (Game.Instance.TimeLineUI)
        {
            Game.Instance.TimeLineUI.ClearHighlighting();
        }

        // remove the group targeting when we have an individual target
        if (TargetGroupEffect)
        {
            // The group marker stays unless the game is set to clear it when an individual is
            // targeted.
            if (Game.Instance.ClearGroupTargetWhenIndividualTargeted)
            {
                ShutdownEffect(TargetGroupEffect);
                TargetGroupEffect = null;
            }
        }
    }

    /// <summary>
    /// Removes every individual and group marker and the highlights; unlike TargetGroup it creates
    /// nothing, so it ends the targeting display.
    /// </summary>
    private void ClearTargeting()
    {
        foreach (var item in TargetIndividualEffects)
        {
            ShutdownEffect(item);
        }
        TargetIndividualEffects.Clear();

        if (Game.Instance.TimeLineUI)
        {
            Game.Instance.TimeLineUI.ClearHighlighting();
        }

        // remove the group effect
        ShutdownEffect(TargetGroupEffect);
        TargetGroupEffect = null;

        foreach (var item in Game.Instance.Combatants)
        {
            if (item.UI)
            {
                item.UI.StrengthsAndWeaknessesFader.FadeOut(0.2f);
            }
        }
    }

    /// <summary>
    /// Tolerates null: an effect with ParticleSystemAutoDestroy is asked to ShutDown, anything else
    /// is destroyed at once.
    /// </summary>
    private void ShutdownEffect(GameObject effect)
    {
        if (effect)
        {
            ParticleSystemAutoDestroy destructor = effect.GetComponent<ParticleSystemAutoDestroy>();
            if (destructor)
            {
                destructor.ShutDown();
            }
            else
            {
                Destroy(effect);
            }
        }
    }

    private void SetToMousePosition(PointerEventData data)
    {
        if (group)
        {
            // Pointer travel is summed, scaled by MovementToRotation; previous_pos must be updated
            // on each call so the next delta is measured from here.
            movement += (data.position - previous_pos) * MovementToRotation;
            previous_pos = data.position;
            RectTransform cardRect = group.GetComponent<RectTransform>();
            Vector3 targetPos;
            if (RectTransformUtility.ScreenPointToWorldPointInRectangle(cardRect, data.position, data.pressEventCamera, out targetPos))
            {
                FingerPos = targetPos;
                if (MoveCard)
                {
                    cardRect.position = targetPos;

                    //we want to move the finger pos back to the center as well
                    cardRect.GetChild(0).localPosition = new Vector3(-FingerOffset.x, -FingerOffset.y, 0f);
                }
            }

            CombatantUI CurrentTarget = null;
            List<RaycastResult> results = new List<RaycastResult>();
            EventSystem.current.RaycastAll(data, results);

            // The loop does not stop at a match, so of several valid combatant panels hit, the
            // last in the result list becomes the target.
            foreach (RaycastResult result in results)
            {
                if (result.gameObject == null)
                {
                    continue;
                }
                CombatantUI candidateCombatantUI = result.gameObject.GetComponent<CombatantUI>();
                if (PrimaryTargetingEffect != null && candidateCombatantUI && candidateCombatantUI.Combatant && PrimaryTargetingEffect.IsValidTarget(Combatant, candidateCombatantUI.Combatant))
                {
                    CurrentTarget = candidateCombatantUI;
                }
            }

            // SetTarget runs only on a change, so previews are rebuilt only when the pointer
            // enters or leaves a panel.
            if (Target != CurrentTarget)
            {
                SetTarget(CurrentTarget);
            }
        }
    }

    private void SetTarget(CombatantUI new_target)
    {
        // The previous targets' health previews and the owner's targeting display are undone
        // before switching; CurrentTargets still holds the old list here.
        if (CurrentTargets != null)
        {
            foreach (var item in CurrentTargets)
            {
                HealthComponent health_component = item.GetComponent<HealthComponent>();
                if (health_component)
                {
                    health_component.PreviewHealthDelta = 0;
                }

                Game.Instance.ClearTargetingForCombatant(Card.Owner);
            }
        }

        Target = new_target;

        // remove all info panel damage previews
        foreach (InfoItemTargeting item in TargetInfo)
        {
            Game.Instance.InfoPanel.RemoveItem(item);
        }
        TargetInfo.Clear();

        if (Target)
        {
            CurrentTargets = new List<Combatant>();
            // Multi and random effects aim at every combatant of the pointed-at target's faction
            // that has a Performer; other effects aim at that one combatant.
            if (PrimaryTargetingEffect.TargetMode == Targeting.ETargetMode.Multi || PrimaryTargetingEffect.IsRandom())
            {
                List<Combatant> allies = Game.Instance.GetAllies(Target.Combatant.Faction);
                foreach (Combatant combat in allies)
                {
                    if (combat && combat.Performer)
                    {
                        CurrentTargets.Add(combat);
                    }
                }
            }
            else
            {
                CurrentTargets.Add(Target.Combatant);
            }

            TargetIndividuals(CurrentTargets);

            Card.Owner.TargetCombatant = Target.Combatant;

            Game.Instance.ShowTargetingForCombatant(Card.Owner, true, Card);
        }
        else
        {
            // With no target the display falls back to the group marker at the centroid computed
            // in OnBeginDrag.
            TargetGroup(GroupTargetPos);
        }
    }

    private void Update()
    {
        if (group)
        {
            // Each frame the grab offset moves Time.deltaTime * 10 of the way to zero, about a
            // sixth at 60 frames per second, so the card face slides back under the pointer.
            FingerOffset = Vector3.Lerp(FingerOffset, Vector3.zero, Time.deltaTime * 10f);

            RectTransform cardRect = group.GetComponent<RectTransform>();
            CardButton cardButton = cardRect.GetComponent<CardButton>();
            cardButton.Front.transform.localPosition = new Vector3(-FingerOffset.x, -FingerOffset.y, 0f);

            // When the card stays put (MoveCard false), one targeting line is made while none
            // exists, launched from the card to the last pointer position with z set to 0.
            if (!MoveCard && !TargetingParticles)
            {
                GameObject TargetingParticleEffect = GameObject.Instantiate(Game.Instance.TargetingLinePrefab) as GameObject;
                TargetingParticles = TargetingParticleEffect.GetComponent<ParticleTargetHoming>();
                if (TargetingParticles)
                {
                    Vector3 loc = group.transform.position;
                    Vector3 target = FingerPos;
                    loc.z = 0;
                    target.z = 0;
                    TargetingParticles.Launch(loc, target);
                }
            }

            Vector3 target_scale = Vector3.one;
            float lerp_speed = 7f;
            // Over a target the card shrinks toward half size; elsewhere it grows back to full
            // size at the same speed.
            if (Target)
            {
                target_scale *= 0.5f;
                lerp_speed = 7f;
            }
            group.transform.localScale = Vector3.Lerp(group.transform.localScale, target_scale, Time.deltaTime * lerp_speed);
        }
    }

    public void OnEndDrag(PointerEventData data)
    {
        if (group)
        {
            CardButton card_to_drag = group.GetComponent<CardButton>();
            if (card_to_drag)
            {
                // A held target means the card is played; without one it is returned to its place.
                if (Target)
                {
                    AudioSource.PlayClipAtPoint(card_to_drag.DropSound, card_to_drag.transform.position);
                    if (card_to_drag.Card && card_to_drag.Card.Owner)
                    {
                        card_to_drag.Card.Owner.TargetCombatant = Target.Combatant;
                        Combatant player = card_to_drag.Card.Owner;

                        if (ActionDebugger.IsActive())
                        {
                            ActionDebugger.Instance.CastCard();
                        }
                        else
                        {
                            // Outside the debugger the owner receives a UseCard message carrying
                            // the card.
                            card_to_drag.Card.Owner.SendMessage("UseCard", card_to_drag.Card);
                        }

                        // Check for a possible random target, and if we got one, target it
                        if (PrimaryTargetingEffect && PrimaryTargetingEffect.IsRandom())
                        {
                            Game.Instance.ShowTargetingForCombatant(Card.Owner, false, null);
                            List<GameObject> cachedTargets = PrimaryTargetingEffect.GetCachedTargets();
                            if (cachedTargets != null && cachedTargets.Count == 1)
                            {
                                Combatant tryCombatant = cachedTargets[0].GetComponent<Combatant>();
                                if (tryCombatant)
                                {
                                    player.TargetCombatant = tryCombatant;
                                }
                            }
                        }
                    }
                    else
                    {
                        if (ActionDebugger.IsActive())
                        {
                            ActionDebugger.Instance.CancelCast();
                        }
                    }

                    if (Game.Instance.TimeLineUI)
                    {
                        Game.Instance.TimeLineUI.FinalisePreview(this.Combatant);
                    }
                }
                else
                {
                    // No target: the owner's target is cleared, the card goes back to its cached
                    // parent keeping world position, and the timeline preview is cancelled.
                    card_to_drag.Card.Owner.TargetCombatant = null;
                    group.transform.SetParent(CachedParent, true);

                    if (ActionDebugger.IsActive())
                    {
                        ActionDebugger.Instance.CancelCast();
                    }
                    if (Game.Instance.TimeLineUI)
                    {
                        Game.Instance.TimeLineUI.CancelPreview(Combatant);
                    }
                }
            }

            // SetTarget(null) removes the previews but re-creates the group marker through
            // TargetGroup, so ClearTargeting must follow to remove it.
            SetTarget(null);

            Combatant.SetPlayerTurnInfoVisible(true);

            ClearTargeting();

            // after the card is dragged, clear the UI dragging card
            if (this.Combatant.CardUI)
            {
                this.Combatant.CardUI.DraggedCard = null;
            }
        }
        // Cleared even when no card was lifted, so Update and SetToMousePosition stop acting on
        // it.
        group = null;
    }

    public void OnDrag(PointerEventData data)
    {
        SetToMousePosition(data);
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

    /// <summary>
    /// With the info box open, pressing the card it shows marks Dragged so the release does nothing
    /// more; pressing another card shows that card instead.
    /// </summary>
    public void OnPointerDown(PointerEventData data)
    {
        CardButton button = GetComponent<CardButton>();
        Button unityButton = GetComponent<Button>();
        if (button && button.Card && button.Card.Owner && unityButton && unityButton.interactable && InfoBoxUI.Instance)
        {
            if (InfoBoxUI.Instance.InfoCard == button.Card)
            {
                Dragged = true;
            }
            else if (button.Card.Owner.CardUI)
            {
                button.CreateParticleEffect("Tap", false, true);
                InfoBoxUI.Show(button.Card);
            }
        }
    }

    public void OnPointerUp(PointerEventData data)
    {
        // A plain tap with no info box open shows the card's info on release and sends the
        // onboarding event.
        if (!Dragged)
        {
            CardButton button = GetComponent<CardButton>();
            Button unityButton = GetComponent<Button>();
            if (button && button.Card && button.Card.Owner && unityButton && unityButton.interactable && InfoBoxUI.Instance == null && button.Card.Owner.CardUI)
            {
                button.CreateParticleEffect("Tap", false, true);
                Singleton<Onboarding.OnboardingManager>.Instance.SendEvent("TapCard");
                InfoBoxUI.Show(button.Card);
            }
        }
        // Reset so the next press starts clean.
        Dragged = false;
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        // this has been overriden by the above 2 functions.
    }

    /// <summary>The card follows the pointer while dragged; otherwise a line is drawn from it.</summary>
    public bool MoveCard = true;

    /// <summary>How much pointer movement tilts the dragged card.</summary>
    public float MovementToRotation = 0.1f;

    /// <summary>
    /// Taken from CardButton at drag start; supplies the card type, owner and title.
    /// </summary>
    private Card Card;

    /// <summary>
    /// The card's owner, captured together with Card.
    /// </summary>
    private Combatant Combatant;

    /// <summary>Set while a press turned into a drag, so its release does not open the card's info.</summary>
    private bool Dragged;

    /// <summary>The card being dragged (this card's object while a drag is on).</summary>
    private GameObject group;

    /// <summary>
    /// Parent before lifting; restored only when the card is released without a target.
    /// </summary>
    private Transform CachedParent;

    /// <summary>
    /// Pointer travel times MovementToRotation, reset at each drag start.
    /// </summary>
    private Vector2 movement;

    /// <summary>
    /// Pointer position at the last SetToMousePosition, for the next delta.
    /// </summary>
    private Vector2 previous_pos;

    /// <summary>Where the card was grabbed, relative to its middle; eased to zero while dragging.</summary>
    private Vector2 FingerOffset;

    /// <summary>
    /// Last world point under the pointer, and the end of the targeting line.
    /// </summary>
    private Vector3 FingerPos;

    /// <summary>
    /// The card's primary effect; it decides valid targets and whether targeting is single or
    /// multi/random.
    /// </summary>
    private Targeting PrimaryTargetingEffect;

    /// <summary>The combatant panel the card is held over.</summary>
    private CombatantUI Target;

    /// <summary>
    /// Combatants given health previews, reset at the next SetTarget.
    /// </summary>
    private List<Combatant> CurrentTargets;

    /// <summary>
    /// Centroid of the potential targets, where the group marker returns when no panel is under the
    /// pointer.
    /// </summary>
    private Vector3 GroupTargetPos;

    /// <summary>
    /// Group marker, created at most once per drag and removed by ClearTargeting or by individual
    /// targeting.
    /// </summary>
    private GameObject TargetGroupEffect;

    /// <summary>
    /// Individual markers, shut down whenever the display switches mode.
    /// </summary>
    private List<GameObject> TargetIndividualEffects;

    /// <summary>
    /// Damage preview items in the info panel, removed at each SetTarget.
    /// </summary>
    private List<InfoItemTargeting> TargetInfo;

    /// <summary>
    /// Targeting line, made in Update when MoveCard is false and none exists.
    /// </summary>
    private ParticleTargetHoming TargetingParticles;
}
