/*
 * A Charge that gains one unit each time a matching card is used. UpdateModifiers turns the
 * BuffType entries in cardTypes into tag strings. OnCardUsed compares the used card's modifiers
 * with those tags. Only the derived tag list is saved in the config, not cardTypes itself.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using AdvancedInspector;

public partial class CardUsageCharge : Charge
{
    public CardUsageCharge() { }

    public override void GetConfig(ref ConfigBase o)
    {
        if (o == null)
        {
            o = new CardUsageChargeConfig();
        }
        base.GetConfig(ref o);
        CardUsageChargeConfig obj_config = o as CardUsageChargeConfig;
        obj_config.cardTypes = cardTypeTags;
    }

    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);
        CardUsageChargeConfig obj_config = o as CardUsageChargeConfig;
        cardTypeTags = obj_config.cardTypes;
    }

    public override void ApplyConfigPatches()
    {
        if (Singleton<ConfigPatchManager>.Instance != null)
        {
            Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<CardUsageChargeConfig>(this, false);
        }
    }

    public override string GetDurationTag()
    {
        return string.Empty;
    }

    /// <summary>
    /// Rebuilds cardTypeTags from cardTypes, skipping empty tags. It returns true only if the new
    /// list differs from the old one in content or order.
    /// </summary>
    public bool UpdateModifiers()
    {
        List<string> oldCardTypeTags = new List<string>();
        oldCardTypeTags.AddRange(cardTypeTags);

        cardTypeTags.Clear();
        foreach (BuffType cardType in cardTypes)
        {
            string s = cardType.GetTag();
            if (s != string.Empty)
            {
                cardTypeTags.Add(s);
            }
        }

        return (oldCardTypeTags.SequenceEqual(cardTypeTags) == false)? true : false;
    }

    public void OnCardUsed(List<string> modifiers)
    {
        // no tags at all charges for everything
        if (cardTypeTags.Count == 0)
        {
            AddCharge(1);
        }
        else
        {
            // charge if every modifier is also in the card type tags
            if (cardTypeTags.Intersect(modifiers).Count() == modifiers.Count())
            {
                AddCharge(1);
            }
        }
    }

    private partial class CardUsageChargeConfig : ChargeConfig {
        public List<string> cardTypes = new List<string>();
    }

    /// <summary>The kinds of card whose use charges this; none charges on every card.</summary>
    public List<BuffType> cardTypes = new List<BuffType>();

    /// <summary>The tags of cardTypes, rebuilt by UpdateModifiers.</summary>
    [SerializeField]
    private List<string> cardTypeTags = new List<string>();
}
