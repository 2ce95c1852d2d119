/*
 * Shows a turn-order strip of UI icons, one per added participant. Participants are bucketed by
 * how many turns remain before they act, and each bucket is sorted by action order. Every
 * LateUpdate rebuilds those buckets. It then places each icon by its slot within its bucket and
 * the bucket key, offset by the game's remaining notch charge. Preview icons stay snapped to their
 * slot so they follow a dragged card's charge, until FinalisePreview or CancelPreview settles
 * them.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System.Linq;

public partial class TimeLine : MonoBehaviour
{
    /// <summary>
    /// Per-icon view state; Combatant is the key that links an icon to its entries in FlatList and
    /// TimeLineList.
    /// </summary>
    public class Item
    {
        public Image Highlight;
        public Image Icon;
        public GameObject Container;
        public Vector3 DesiredPos;
        public Combatant Combatant;

        /// <summary>
        /// Preview and Appear snap to the target slot, while Normal and Disappear ease toward it in
        /// LateUpdate.
        /// </summary>
        public enum State
        {
            Preview,
            Appear,
            Normal,
            Disappear
        };
        public State CurrentState = State.Appear;
    };

    private void Awake()
    {
        Items = new List<Item>();
        TimeLineList = new Dictionary<int, List<SynchronizedGameParticipant>>();
        FlatList = new List<SynchronizedGameParticipant>();

        // The prefab's RectTransform size gives the spacing unit; without one, IconSize stays zero
        // and every icon stacks at the origin.
        RectTransform rt_prefab = TimeLineIconPrefab.transform as RectTransform;
        if (rt_prefab)
        {
            IconSize = new Vector2(rt_prefab.rect.width, rt_prefab.rect.height) * ItemScale;
        }
    }

    public void Clear()
    {
        foreach (Item i in Items)
        {
            Destroy(i.Container.gameObject);
        }
        Items.Clear();
        FlatList.Clear();
        TimeLineList.Clear();
    }

    public void AddItem(SynchronizedGameParticipant participant, bool preview = false)
    {
        // The prefab is expected to carry the highlight Image at child 0 and the icon Image at
        // child 1.
        GameObject new_item_resource = Instantiate(TimeLineIconPrefab);
        if (new_item_resource)
        {
            Item new_item = new Item();
            new_item.Container = new_item_resource;
            new_item.Combatant = participant.Combatant;
            new_item.Highlight = new_item.Container.transform.GetChild(0).GetComponent<Image>();
            new_item.Icon = new_item.Container.transform.GetChild(1).GetComponent<Image>();
            // Parenting to the main canvas first makes the WorldPosToUI result below a
            // canvas-local position. The later reparent to this strip keeps world position, so the
            // icon keeps that screen spot.
            new_item.Container.transform.SetParent(Game.Instance.MainCanvas.transform, true);
            new_item.CurrentState = preview == true ? Item.State.Preview : Item.State.Appear;

            if (participant.Combatant.Archetype)
            {
                new_item.Icon.sprite = participant.Combatant.Archetype.archetypeIcon;
            }
            else
            {
                if (participant.Combatant.TimeLineSprite != null)
                {
                    new_item.Icon.sprite = participant.Combatant.TimeLineSprite;
                }
                // Starting Normal rather than Appear skips the snap, so the icon eases from the
                // enemy's screen spot into its slot.
                if (CreateEnemyIconsAtTheirLocation)
                {
                    Vector3 pos = new_item.Container.transform.localPosition;
                    if (Game.Instance.WorldPosToUI(new_item.Combatant.Performer.transform.position, ref pos))
                    {
                        new_item.Container.transform.localPosition = pos;
                    }
                    new_item.CurrentState = Item.State.Normal;
                }
            }

            new_item.Container.transform.SetParent(this.transform, true);

            // The icon starts at half size and grows to full ItemScale over 0.2 seconds.
            new_item.Container.transform.localScale = Vector3.one * ItemScale * 0.5f;
            iTween.ScaleTo(new_item.Container.gameObject, Vector3.one * ItemScale, 0.2f);

            Items.Add(new_item);
            FlatList.Add(participant);
        }
    }

    public void HighlightCombatant(Combatant combatant, bool highlight)
    {
        foreach (Item i in Items)
        {
            // Every icon for the combatant is affected, including duplicates.
            if (i.Combatant == combatant)
            {
                i.Highlight.color = (highlight == true) ? Color.white : Color.clear;
            }
        }
    }

    public void ClearHighlighting()
    {
        foreach (Item i in Items)
        {
            i.Highlight.color = Color.clear;
        }
    }

    public void FinalisePreview(Combatant combatant)
    {
        //remove the preview state
        foreach (Item i in Items)
        {
            if (i.Combatant == combatant)
            {
                i.CurrentState = Item.State.Normal;
            }
        }
    }

    public void CancelPreview(Combatant combatant)
    {
        //find the fake participant just for this combatant
        SynchronizedGameParticipant the_preview = null;
        // No break, so the last matching participant in FlatList is the one removed.
        foreach (SynchronizedGameParticipant part in FlatList)
        {
            if (part.Combatant == combatant)
            {
                the_preview = part;
            }
        }

        //lets bin this
        if (the_preview != null)
        {
            KillItem(the_preview);
        }
    }

    public void KillItem(SynchronizedGameParticipant participant)
    {
        // Only the first matching entry leaves FlatList, but every icon sharing the combatant is
        // destroyed below.
        FlatList.Remove(participant);

        //bin the item
        for (int i = Items.Count - 1; i >= 0; --i)
        {
            if (Items[i].Combatant == participant.Combatant)
            {
                Destroy(Items[i].Container);
                Items.RemoveAt(i);
            }
        }
    }

    private void LateUpdate()
    {
        if (Game.Instance && Game.Instance.GameManager)
        {
            SynchronizedGame gm = Game.Instance.GameManager;
            foreach (Item item in Items)
            {
                RebuildTimeLineList();
                if (gm.IsCombatantPerformingAction(item.Combatant))
                {
                    // The sine is mapped to 0..1 and then to 0.5..1. For example, at a sine of -1
                    // flash is 0.5, so the icon is drawn as (0.5, 0.5, 0.5, 0.5), at half
                    // brightness and half alpha.
                    float flash = Mathf.Lerp(0.5f, 1.0f, 0.5f + 0.5f * Mathf.Sin(Time.timeSinceLevelLoad * ActionFlashSpeed));
                    item.Icon.color = Color.Lerp(Color.clear, Color.white, flash);
                }
                else
                {
                    item.Icon.color = Color.white;
                }

                Vector2 position = GetTimeLinePosition(item.Combatant);
                // x is the index within the turn and y is the turn key plus the remaining charge,
                // pushed downward. For example, with slot (1, 2), charge 0.5, IconSize 64x64 and
                // spreads of 1, this gives (64, -160).
                item.DesiredPos = new Vector3(position.x * IconSize.x * HorizontalSpread, -(position.y + gm.RemainingNotchCharge) * IconSize.y * VerticalSpread, 0.0f);

                if (Horizontal)
                {
                    // Swapping and negating the axes lays turns out along x. The example above
                    // becomes (160, -64).
                    item.DesiredPos = new Vector3(-item.DesiredPos.y, -item.DesiredPos.x, 0.0f);
                }

                switch (item.CurrentState)
                {
                    case Item.State.Preview:
                        item.Container.transform.localPosition = item.DesiredPos;
                        break;
                    case Item.State.Appear:
                        item.Container.transform.localPosition = item.DesiredPos;
                        item.CurrentState = Item.State.Normal;
                        break;
                    // Normal and Disappear ease at MoveSpeed. At 60 fps with a MoveSpeed of 5,
                    // each frame covers about 8% of the remaining gap.
                    default:
                        item.Container.transform.localPosition = Vector3.Lerp(item.Container.transform.localPosition, item.DesiredPos, Time.deltaTime * MoveSpeed);
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Adds the participant to the TimeLineList bucket for its turn count. The bucket is created on
    /// first use, so callers must clear TimeLineList first, as RebuildTimeLineList does.
    /// </summary>
    public void UpdateTimeLineDude(SynchronizedGameParticipant participant)
    {
        Item.State item_state = Item.State.Normal;
        // If the combatant has several icons, the last one's state decides. With none, the state
        // defaults to Normal.
        foreach (Item item in Items)
        {
            if (item.Combatant == participant.Combatant)
            {
                item_state = item.CurrentState;
            }
        }

        //get turn based on slowdown
        int chargeTurn = GetChargeTurns(participant.Combatant);
        // Preview uses the dragged card's notches in place of the frozen count, plus any
        // turn-speed modifiers found in children.
        if (item_state == Item.State.Preview)
        {
            if (participant.Combatant && participant.Combatant.CardUI && participant.Combatant.CardUI.DraggedCard)
            {
                chargeTurn = participant.Combatant.CardUI.DraggedCard.GetChargeNotches();
            }

            //external mods
            List<TurnSpeedModifier> turn_modifiers = participant.Combatant.GetComponentsInChildren<TurnSpeedModifier>().ToList();
            chargeTurn += TurnSpeedModifier.GetCombinedNotches(turn_modifiers);
        }

        if (TimeLineList.ContainsKey(chargeTurn))
        {
            TimeLineList[chargeTurn].Add(participant);
        }
        else
        {
            TimeLineList.Add(chargeTurn, new List<SynchronizedGameParticipant>() { participant });
        }
    }

    public void RebuildTimeLineList()
    {
        TimeLineList.Clear();
        foreach (SynchronizedGameParticipant participant in FlatList)
        {
            UpdateTimeLineDude(participant);
        }

        foreach (List<SynchronizedGameParticipant> i in TimeLineList.Values)
        {
            // Within a turn, the order comes from CompareActionOrder, and the index here becomes
            // the icon's horizontal slot.
            i.Sort((x, y) => { return x.CompareActionOrder(y); });
        }
    }

    public int GetChargeTurns(Combatant combatant)
    {
        //freeze
        int count = 0;

        // Only a frozen charge adds turns; otherwise the result is 0. Both values are truncated
        // before subtracting. For example, an end of 5.0 and a current of 2.7 give 5 - 2 = 3.
        if (combatant.FrozenCharge)
        {
            int x = (int)combatant.FrozenCharge.ChargeCounter.EndValue;
            int cc = (int)combatant.FrozenCharge.ChargeCounter.CurrentValue;
            count += (x - cc);
        }

        return count;
    }

    /// <summary>
    /// Returns (index within bucket, turn key) for the combatant. A combatant not in any bucket
    /// gets (0, 0), the first slot of turn 0.
    /// </summary>
    public Vector2 GetTimeLinePosition(Combatant combatant)
    {
        Vector2 r = Vector2.zero;

        foreach (int k in TimeLineList.Keys)
        {
            List<SynchronizedGameParticipant> list = TimeLineList[k];
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].Combatant == combatant)
                {
                    r = new Vector2(i, k);
                }
            }
        }

        return r;
    }

    /// <summary>
    /// Cloned for each icon by AddItem, and its size read once in Awake.
    /// </summary>
    public GameObject TimeLineIconPrefab;

    /// <summary>Scale of each icon; also scales the spacing unit taken from the prefab size.</summary>
    public float ItemScale = 1.0f;

    /// <summary>Spacing between icons of the same turn, in icon sizes.</summary>
    public float HorizontalSpread = 1.0f;

    /// <summary>Spacing between turns, in icon sizes.</summary>
    public float VerticalSpread = 1.0f;

    /// <summary>Lays the turns out along x instead of down y.</summary>
    public bool Horizontal;

    /// <summary>How fast icons ease toward their slots.</summary>
    public float MoveSpeed = 5.0f;

    /// <summary>Speed of the pulse on the icon of a combatant that is acting.</summary>
    public float ActionFlashSpeed = 10.0f;

    /// <summary>Enemy icons without an archetype start at the enemy's screen spot and ease into their slot.</summary>
    public bool CreateEnemyIconsAtTheirLocation;

    /// <summary>
    /// One entry per created icon; entries are removed only by KillItem, CancelPreview or Clear.
    /// </summary>
    private List<Item> Items;

    /// <summary>Participants grouped by the turns before they act.</summary>
    private Dictionary<int, List<SynchronizedGameParticipant>> TimeLineList;

    /// <summary>Every participant shown, in the order added.</summary>
    private List<SynchronizedGameParticipant> FlatList;

    /// <summary>The spacing unit: the icon prefab's size times ItemScale.</summary>
    private Vector2 IconSize;
};
