/*
 * Deals a percentage of another DealDamage's damage. While BaseDamage is linked, Amount reads its
 * Damage live; once unlinked, Amount reads CachedAmount. Value is then -round(Amount × Percentage
 * / 100). OnCardUsed caches the base's Damage. LockInCachedValue instead caches the negated buffed
 * value and computes this effect's own buffs from tags the base does not share. It then registers
 * for damage-change notices and drops the link, after which NotifyOfDamageChange rescales the
 * cache. ICardLevelUp support levels only Percentage, through levelUpData.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class DealBaseDamagePercentage : DealDamageBase, ICardLevelUp
{
    public DealBaseDamagePercentage()
    {
    }

    /// <summary>
    /// The cache is ignored while a BaseDamage is linked, so it only matters after
    /// LockInCachedValue clears the link or when none was set.
    /// </summary>
    private int Amount
    {
        get
        {
            if (this.BaseDamage)
            {
                return this.BaseDamage.Damage;
            }
            return this.CachedAmount;
        }
    }

    public override void GetConfig(ref ConfigBase o)
    {
        if (o == null)
        {
            o = new DealBaseDamagePercentageConfig();
        }
        base.GetConfig(ref o);
        DealBaseDamagePercentageConfig dealBaseDamagePercentageConfig = o as DealBaseDamagePercentageConfig;
        dealBaseDamagePercentageConfig.percentage = this.Percentage;
    }

    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);
        DealBaseDamagePercentageConfig dealBaseDamagePercentageConfig = o as DealBaseDamagePercentageConfig;
        this.Percentage = dealBaseDamagePercentageConfig.percentage;
    }

    public override void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null)
        {
            ConfigPatchManager.Instance.ApplyConfigPatches<DealBaseDamagePercentageConfig>(this, false);
        }
    }

    public override void OnCardUsed()
    {
        if (this.BaseDamage != null)
        {
            // Keeps the base's damage from this use, so Amount still has a value if the link is
            // later cleared.
            this.CachedAmount = this.BaseDamage.Damage;
        }
        else
        {
            string errorMessage = "DealBaseDamagePercentage is missing a base damage: " + base.name;
            if (base.transform.parent != null)
            {
                errorMessage = errorMessage + " (parent: " + base.transform.parent.name + ")";
            }
            Debug.LogError(errorMessage);
        }
    }

    /// <summary>
    /// Does nothing once BaseDamage is null, so only the first call acts. The base is read, and
    /// this effect registered with it, before the link is cleared, because every earlier step uses
    /// BaseDamage.
    /// </summary>
    public void LockInCachedValue()
    {
        if (this.BaseDamage != null)
        {
            // This stores the negation of BuffedValue, unlike OnCardUsed, which stores Damage
            // unchanged.
            this.CachedAmount = -this.BaseDamage.BuffedValue;
            this.AdditionalModifiers = this.BaseDamage.AdditionalModifiers;
            List<string> unsharedModifierTypes = new List<string>();
            unsharedModifierTypes.AddRange(this.ModifierTypes);
            // Tags that the base damage also has are dropped, so only scalers and stat modifiers
            // matching this effect's extra tags feed its BuffFactor and BuffAbsolute.
            unsharedModifierTypes.RemoveAll((string modifierType) => this.BaseDamage.ModifierTypes.Contains(modifierType));
            List<HealthModificationScaler> activeScalers = this.Card.GetActiveEffectsOfType<HealthModificationScaler>(true);
            List<CardStatsModifier> activeStatModifiers = this.Card.GetActiveEffectsOfType<CardStatsModifier>(true);
            List<HealthModificationScaler> matchingScalers = new List<HealthModificationScaler>();
            List<CardStatsModifier> matchingStatModifiers = new List<CardStatsModifier>();
            foreach (HealthModificationScaler healthModificationScaler in activeScalers)
            {
                // Scalers with no tags are skipped, and so are those not in the Dealing direction.
                if (healthModificationScaler.ModifierTypes.Count > 0 && healthModificationScaler.Match(unsharedModifierTypes) && healthModificationScaler.Direction == HealthModificationScaler.ModifierDirection.Dealing)
                {
                    matchingScalers.Add(healthModificationScaler);
                }
            }
            foreach (CardStatsModifier cardStatsModifier in activeStatModifiers)
            {
                if (cardStatsModifier.ModifierTypes.Count > 0 && cardStatsModifier.Match(unsharedModifierTypes))
                {
                    matchingStatModifiers.Add(cardStatsModifier);
                }
            }
            // Factors from both kinds multiply, while absolute values add.
            this.BuffFactor = HealthModificationScaler.GetCombinedFactor(matchingScalers) * CardStatsModifier.GetCombinedFactor(matchingStatModifiers);
            this.BuffAbsolute = HealthModificationScaler.GetCombinedAbsoluteValue(matchingScalers) + CardStatsModifier.GetCombinedAbsoluteValue(matchingStatModifiers);
            this.BaseDamage.AddItemToNotifyOfDamageChange(this);
            this.BaseDamage = null;
        }
    }

    public void NotifyOfDamageChange(float factor)
    {
        // Mathf.Round sends halves to the even number: 30 × 1.5 gives 45, and 25 × 0.5 = 12.5
        // gives 12.
        this.CachedAmount = (int)Mathf.Round((float)this.CachedAmount * factor);
    }

    public override int Value
    {
        get
        {
            // An Amount of 40 with a Percentage of 50 gives -(int)round(20) = -20. An Amount of
            // -40 gives 20.
            int percentValue = -(int)Mathf.Round((float)this.Amount * this.Percentage * 0.01f);
            return percentValue;
        }
    }

    public void ComputeLevelValues(int level)
    {
        // The current Percentage is passed in and then overwritten with the levelled result.
        this.Percentage = this.levelUpData.ComputeLevelValue(level, this.Percentage);
    }

    public string GetLevelValueDescription(int level)
    {
        return string.Empty;
    }

    public LevelUpData GetData()
    {
        return this.levelUpData;
    }

    public override string GetNameAndValue(int level)
    {
        if (this.BaseDamage)
        {
            // The preview uses the base's buffed value and the levelled percentage at the given
            // level without changing Percentage. It only appears while BaseDamage is still linked.
            int previewValue = -(int)Mathf.Round((float)this.BaseDamage.GetBuffedValue(level) * this.levelUpData.ComputeLevelValue(level, this.Percentage) * 0.01f);
            return base.GetNameAndValue(level) + " (" + previewValue + ")";
        }
        return base.GetNameAndValue(level);
    }

    private partial class DealBaseDamagePercentageConfig : DealDamageBase.DealDamageBaseConfig
    {
        public DealBaseDamagePercentageConfig()
        {
        }

        public float percentage;
    }

    /// <summary>Percent of the base damage this deals, e.g. 50 for half.</summary>
    public float Percentage = 100f;

    /// <summary>The damage effect on the same card this is a percentage of; let go once its value is locked in.</summary>
    public DealDamage BaseDamage;

    /// <summary>The base damage taken when the card was used or locked in.</summary>
    private int CachedAmount;
}
