/*
 * A heal whose amount is a percentage of another Heal, with the percentage scaled by card level
 * through the level-up interface. Value reads the base heal's Amount live while BaseHeal is set.
 * After BaseHeal is let go, Value reads the cached amount that OnCardUsed or LockInCachedValue
 * stored. LockInCachedValue also rebuilds this heal's buff factor and absolute bonus from the
 * card's active scalers and stat modifiers, then drops BaseHeal, so later reads stop following the
 * base heal. Percentage is saved and restored as its own config field.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class HealBasePercentage : HealBase, ICardLevelUp
{
    private class HealBasePercentageConfig : HealBaseConfig
    {
        public float percentage;
    }

    /// <summary>
    /// Source for Value: the base heal's Amount truncated to int while linked, else the cached
    /// amount, which stays 0 if it was never set.
    /// </summary>
    int Amount
    {
        get { return BaseHeal ? (int)BaseHeal.Amount : CachedAmount; }
    }

    public override void GetConfig( ref ConfigBase o )
    {
        if( o == null )
        {
            // Creating the most-derived config here lets the base calls fill the same object and
            // keeps the cast below from giving null.
            o = new HealBasePercentageConfig();
        }

        base.GetConfig( ref o );

        HealBasePercentageConfig c = o as HealBasePercentageConfig;
        c.percentage = this.Percentage;
    }

    public override void LoadConfig( object o )
    {
        base.LoadConfig( o );

        HealBasePercentageConfig c = o as HealBasePercentageConfig;
        this.Percentage = c.percentage;
    }


    public override void ApplyConfigPatches()
    {
        if( ConfigPatchManager.Instance != null )
        {
            // Patches are looked up by the HealBasePercentageConfig type; without a
            // ConfigPatchManager instance nothing is patched.
            ConfigPatchManager.Instance.ApplyConfigPatches<HealBasePercentageConfig>( this, false );
        }
    }

    public override void OnCardUsed()
    {
        if (BaseHeal != null)
        {
            // Snapshots the base heal's raw Amount at use time; without a base heal, it logs an
            // error naming this object and its parent and leaves the cache as it was.
            CachedAmount = (int)BaseHeal.Amount;
        }
        else
        {
            string warning = "HealBasePercentage is missing a base heal: " + name;
            if (transform.parent != null)
            {
                warning += " (parent: " + transform.parent.name + ")";
            }
            Debug.LogError(warning);
        }
    }

    public void LockInCachedValue()
    {
        if (BaseHeal != null)
        {
            // Here the cache takes the base heal's buffed value, while OnCardUsed takes its raw
            // Amount.
            CachedAmount = BaseHeal.BuffedValue;

            // Keeps only this heal's modifier types that the base heal does not also list, e.g.
            // this {A, B} against base {A} leaves {B}; only modifiers matching these remaining
            // types feed the new buffs.
            List<string> allModTypes = new List<string>();
            allModTypes.AddRange(ModifierTypes);
            allModTypes.RemoveAll(x => BaseHeal.ModifierTypes.Contains(x));

            List<HealthModificationScaler> hmScalers = Card.GetActiveEffectsOfType<HealthModificationScaler>(true);
            List<CardStatsModifier> csModifiers = Card.GetActiveEffectsOfType<CardStatsModifier>(true);
            List<HealthModificationScaler> modifiers = new List<HealthModificationScaler>();
            List<CardStatsModifier> cardModifiers = new List<CardStatsModifier>();

            foreach (HealthModificationScaler p in hmScalers)
            {

                // Scalers with no modifier types are skipped, and only those in the Receiving
                // direction count.
                if (p.ModifierTypes.Count > 0 && p.Match(allModTypes))
                {
                    if (p.Direction == HealthModificationScaler.ModifierDirection.Receiving)
                    {
                        modifiers.Add(p);
                    }
                }
            }
            foreach (CardStatsModifier q in csModifiers)
            {
                if (q.ModifierTypes.Count > 0 && q.Match(allModTypes))
                {
                    cardModifiers.Add(q);
                }
            }

            // Factors from the two kinds of modifiers multiply, while their absolute values add.
            BuffFactor = (HealthModificationScaler.GetCombinedFactor(modifiers) * CardStatsModifier.GetCombinedFactor(cardModifiers));
            BuffAbsolute = (HealthModificationScaler.GetCombinedAbsoluteValue(modifiers) + CardStatsModifier.GetCombinedAbsoluteValue(cardModifiers));

            // Dropping BaseHeal switches Amount, and with it Value, over to CachedAmount; any
            // later call then does nothing because BaseHeal is null.
            BaseHeal = null;
        }
    }

    public override int Value
    {
        get
        {
            // Example: amount 40 at 50 percent gives Round(40 × 50 × 0.01) = 20.
            int value = (int)Mathf.Round(Amount * Percentage * 0.01f);
            return value;
        }
    }


    public void ComputeLevelValues( int level )
    {
        // The current Percentage is passed in and then overwritten with the result, so each call
        // starts from whatever the previous call left.
        this.Percentage = levelUpData.ComputeLevelValue( level, Percentage );
    }


    public string GetLevelValueDescription( int level )
    {
        // Gives no per-level description; the level's effect shows through GetNameAndValue
        // instead.
        return string.Empty;
    }


    public LevelUpData GetData()
    {
        return levelUpData;
    }


    public override string GetNameAndValue( int level )
    {
        if( BaseHeal )
        {
            // Previews the level's percentage without changing Percentage, e.g. a buffed base of
            // 40 at a computed 75 percent appends " (30)".
            int v = (int) Mathf.Round( BaseHeal.GetBuffedValue( level ) * levelUpData.ComputeLevelValue( level, Percentage ) * 0.01f );

            return (base.GetNameAndValue( level ) + " (" + v + ")");
        }
        else
        {
            return base.GetNameAndValue( level );
        }
    }

    /// <summary>Percent of the base heal this restores, e.g. 50 for half.</summary>
    public float Percentage = 100f;

    /// <summary>The heal on the same card this is a percentage of; let go once its value is locked in.</summary>
    public Heal BaseHeal;

    /// <summary>The base heal's amount taken when the card was used or locked in.</summary>
    private int CachedAmount;
}
