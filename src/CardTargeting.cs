/*
 * Chooses the cards an effect applies to. That is either the card the effect sits on, or the
 * in-deck, non-limit-break cards found under the combatants picked by the base targeting. Those
 * cards are filtered by tags and by an enemy-effect rule, then cut down at random to MaxTargets.
 * The result is stored in CachedTargetList, and later calls return that same list unless other
 * code resets it to null. CardTargetType describes one card filter, by card type, attack type or
 * element, and turns it into an upper-case tag. DeckEffectorText is the only field of this class
 * that goes through config save and load.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using AdvancedInspector;

[AdvancedInspector(InspectDefaultItems = true)]
public partial class CardTargeting : Targeting
{
    [System.Serializable]
    public partial class CardTargetType
    {
        bool IsCardType() { return (TargetType == ECardTargetType.CardType); }
        bool IsAttackType() { return (TargetType == ECardTargetType.AttackType); }
        bool IsElement() { return (TargetType == ECardTargetType.Element); }

        /// <summary>
        /// Gives the upper-case tag for whichever filter TargetType selects. An AttackType of ANY
        /// breaks out of the switch and yields the empty string, so it gives no tag.
        /// </summary>
        public string GetTag()
        {
            switch (TargetType)
            {
                case ECardTargetType.CardType:
                    return CardType.ToString().ToUpper();
                case ECardTargetType.AttackType:
                    if (AttackType != AttackType.ANY)
                        return AttackType.ToString().ToUpper();
                    break;
                case ECardTargetType.Element:
                    return Element.ToString().ToUpper();
            }

            return string.Empty;
        }

        /// <summary>
        /// Builds a label such as "AttackType - Melee". A TargetType outside the three cases gives
        /// an empty string.
        /// </summary>
        public override string ToString()
        {
            string s = string.Empty;

            switch (TargetType)
            {
                case ECardTargetType.CardType:
                    s += "CardType - " + CardType;
                    break;
                case ECardTargetType.AttackType:
                    s += "AttackType - " + AttackType;
                    break;
                case ECardTargetType.Element:
                    s += "Element - " + Element;
                    break;
            }

            return s;
        }

        public enum ECardTargetType
        {
            CardType,
            AttackType,
            Element
        }

        /// <summary>
        /// Selects which one of the three fields below GetTag and ToString read; the other two are
        /// ignored.
        /// </summary>
        public ECardTargetType TargetType;

        public Card.ECardType CardType;

        /// <summary>
        /// Defaults to ANY, which GetTag turns into no tag.
        /// </summary>
        public AttackType AttackType = AttackType.ANY;

        public Card.ECardElement Element;
    }

    public CardTargeting():base() 
    {
    }

    public override void GetConfig(ref ConfigBase o)
    {
        if (o == null)
        {
            o = new CardTargetingConfig();
        }
        base.GetConfig(ref o);
        CardTargetingConfig targeting_config = o as CardTargetingConfig;
        // Of this class's own fields, only DeckEffectorText is written; ApplyToSelf and
        // DeckEffectorParticles are not.
        targeting_config.deckEffectorText = DeckEffectorText;
    }

    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);
        CardTargetingConfig targeting_config = o as CardTargetingConfig;
        // o must be a CardTargetingConfig; with any other type, the cast gives null and this line
        // throws.
        DeckEffectorText = targeting_config.deckEffectorText;
    }

    public override void ApplyConfigPatches()
    {
        if (Singleton<ConfigPatchManager>.Instance != null)
        {
            Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<CardTargetingConfig>(this, false);
        }
    }

    public override List<GameObject> GetTargets()
    {
        // The list is built once; this method returns the stored list without re-checking any
        // card.
        if (CachedTargetList != null)
        {
            return CachedTargetList;
        }
        CachedTargetList = new List<GameObject>();

        Card parentCard;
        // Self targeting needs a parent transform. The list then holds just the parent's card, and
        // the tag filter and MaxTargets are not applied.
        if (ApplyToSelf == true && transform.parent)
        {
            parentCard = transform.parent.GetComponent<Card>();
            CachedTargetList.Add(parentCard.gameObject);
            return CachedTargetList;
        }

        // Collects the Card components under every combatant chosen by the base Targeting rules.
        List<GameObject> combatant_targets = GetCombatantTargets();
        var cards = new List<Card>();
        foreach (var combatant_target in combatant_targets)
        {
            cards.AddRange(combatant_target.GetComponentsInChildren<Card>());
        }

        foreach (var card in cards)
        {
            // Limit break cards, and cards whose state is anything other than InDeck, are never
            // targeted.
            if (card.LimitBreak)
            {
                continue;
            }

            if (card.CurrentState != Card.State.InDeck)
            {
                continue;
            }

            // For enemy targeting, a card is skipped if it already has an active effect whose own
            // CardTargeting targets enemies. Destroyed or null entries in the effect list are
            // passed over.
            if (TargetFaction == ETargetFaction.Enemy)
            {
                bool exclude = false;

                var active_effects = card.GetActiveEffects();
                foreach (GameObject effect in active_effects)
                {
                    if (effect)
                    {
                        CardTargeting effect_ct = effect.GetComponent<CardTargeting>();
                        if (effect_ct != null && effect_ct.TargetFaction == ETargetFaction.Enemy)
                        {
                            exclude = true;
                            break;
                        }
                    }
                }

                if (exclude)
                {
                    continue;
                }
            }

            // With no tags, every remaining card qualifies. Otherwise a card needs a Tags
            // component that shares at least one name with this targeting's Tags.
            if (this.Tags.Count == 0)
            {
                CachedTargetList.Add(card.gameObject);
            }
            else
            {
                Tags card_tags = card.GetComponent<Tags>();
                if (card_tags != null && this.Tags.Intersect(card_tags.Names).Count() > 0)
                {
                    CachedTargetList.Add(card.gameObject);
                }
            }
        }

        // A MaxTargets of 0 or less means no limit. Otherwise random entries are removed until the
        // count fits; for example, 5 cards with MaxTargets 2 lose 3 randomly chosen entries.
        if (MaxTargets > 0)
        {
            while (CachedTargetList.Count > MaxTargets && CachedTargetList.Count > 0)
            {
                CachedTargetList.RemoveAt(Random.Range(0, CachedTargetList.Count));
            }
        }

        return CachedTargetList;
    }

    private partial class CardTargetingConfig : TargetingConfig
    {
        public string deckEffectorText;
    }

    /// <summary>
    /// The attack kinds a card target can be filtered by, as CardEffectBase.EAttackType names them;
    /// ANY gives no tag.
    /// </summary>
    public enum AttackType
    {
        ANY,
        Melee,
        Ranged,
        Magic
    }

    /// <summary>Targets only the card this effect sits on.</summary>
    public bool ApplyToSelf;

    /// <summary>Name of the particle effect shown on an affected card's button; empty or "None" for none.</summary>
    public string DeckEffectorParticles = string.Empty;

    /// <summary>Localisation key describing the effect on an affected card.</summary>
    public string DeckEffectorText = string.Empty;
}
