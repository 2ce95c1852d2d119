/*
 * Heal effect whose Amount is the configured base amount, reshaped by the card's evolutions and
 * then scaled by levelUpData for a level. Awake stores the configured Amount as BaseAmount.
 * EvolutionValue replays each evolution step from BaseAmount, and the level methods apply
 * levelUpData to that result. GetMinAndMaxEvoIncrease turns percentage bounds into a change
 * relative to the max-level amount.
 */
using UnityEngine;

public class Heal : HealBase, ICardLevelUp
{
    public override void GetConfig(ref ConfigBase o)
    {
        if (o == null)
            o = new HealConfig();

        base.GetConfig(ref o);

        var config = o as HealConfig;

        config.amount = Amount;
    }

    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);
        var config = o as HealConfig;

        Amount = config.amount;
    }

    public override void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null)
        {
            ConfigPatchManager.Instance.ApplyConfigPatches<HealConfig>(this);
        }
    }

    protected override void Awake()
    {
        base.Awake();

        // Kept so ComputeLevelValues, which overwrites Amount, always starts from the configured
        // amount instead of compounding.
        BaseAmount = Amount;
    }

    public override int Value
    {
        get
        {
            return (int)Amount;
        }
    }
    
    public override int GetValue(int level)
    {
        return levelUpData.ComputeLevelValue((int)level, EvolutionValue);
    }

    /// <summary>
    /// For each evolution step i with a result for this Id, it takes the amount at the highest card
    /// level, interpolates between the step's bounds by the result, and uses that as a percentage
    /// of the max-level amount. Example: max-level 200, bounds 10 and 30, result 0.5 gives 200 *
    /// (10 + 20 * 0.5) / 100 = 40. With no parent Card it returns BaseAmount, truncated.
    /// </summary>
    private int EvolutionValue
    {
        get
        {
            float __amount = BaseAmount;
            var card = GetComponentInParent<Card>();
            if(card)
            {
                for(int i = 0; i < card.EvolutionLevel; ++i)
                {
                    float result;
                    if(card.GetEvolutionResult(Id, i, out result))
                    {
                        var __valueMax = levelUpData.ComputeLevelValue(Singleton<CardManager>.Instance.GetTotalLevels(card.CardRarity)-1, __amount);
                        int lowerBound = 0, upperBound = 0;
                        card.GetEvolutionMinMax(i, Id, out lowerBound, out upperBound);
                        __amount = (__valueMax * ((lowerBound + ((upperBound - lowerBound) * result)))) / 100;
                    }
                }
            }
            return (int)__amount;
        }
    }

    /// <summary>
    /// Applies intermediate_result as a percent of the leveled evolution value, for example 50 of
    /// 80 gives 40.
    /// </summary>
    public override int GetEvolutionFinalResult(float intermediate_result, int level)
    {
        var ret = levelUpData.ComputeLevelValue(level, EvolutionValue);
        return (int)((((float)intermediate_result) / 100) * ret);
    }

    public void ComputeLevelValues(int level)
    {
        Amount = levelUpData.ComputeLevelValue(level, EvolutionValue);
    }

    public LevelUpData GetData()
    {
        return levelUpData;
    }

    public string GetLevelValueDescription(int level)
    {
        // Scales EvolutionValue, not the current Amount.
        return ((int)(levelUpData.ComputeLevelValue(level, EvolutionValue))).ToString();
    }

    /// <summary>
    /// Replays the evolutions starting from the current Amount, then scales the result to the
    /// highest card level. min_pct and max_pct are then replaced with the percent change that their
    /// scaled amounts show against that max-level amount. When there is no parent Card, both are
    /// left unchanged.
    /// </summary>
    public override void GetMinAndMaxEvoIncrease(ref int min_pct, ref int max_pct)
    {
        float __amount = EvolutionValue;
        float __max = __amount;
        float __min = __amount;
        float __valueMax = 1.0f;
        float __amountMax = Amount;

        var card = GetComponentInParent<Card>();
        if (card)
        {
            // Apply evolutions
            for (int i = 0; i < card.EvolutionLevel; ++i)
            {
                float result;
                if (card.GetEvolutionResult(Id, i, out result))
                {
                    __valueMax = levelUpData.ComputeLevelValue(Singleton<CardManager>.Instance.GetTotalLevels(card.CardRarity) - 1, __amountMax);
                    int lowerBound = 0, upperBound = 0;
                    card.GetEvolutionMinMax(i, Id, out lowerBound, out upperBound);
                    __amountMax = (__valueMax * ((lowerBound + ((upperBound - lowerBound) * result)))) / 100;
                }
            } 
            __amountMax = levelUpData.ComputeLevelValue(Singleton<CardManager>.Instance.GetTotalLevels(card.CardRarity) - 1, __amountMax);      // Apply card level
            __min = levelUpData.ComputeLevelValue(Singleton<CardManager>.Instance.GetTotalLevels(card.CardRarity) - 1, __amountMax * min_pct * 0.01f);
            __max = levelUpData.ComputeLevelValue(Singleton<CardManager>.Instance.GetTotalLevels(card.CardRarity) - 1, __amountMax * max_pct * 0.01f);
            __valueMax = levelUpData.ComputeLevelValue(Singleton<CardManager>.Instance.GetTotalLevels(card.CardRarity) - 1, __amountMax);

            // Equal values give 0, and a ratio of 1.5 gives 50.
            min_pct = (int)(100 * ((__min / __amountMax) - 1));
            max_pct = (int)(100 * ((__max / __amountMax) - 1));
        }
    }

    private class HealConfig : HealBaseConfig
    {
        public float amount;
    }

    /// <summary>Health restored at the card's current level.</summary>
    public float Amount;

    /// <summary>The configured amount before levels and evolutions.</summary>
    private float BaseAmount;
}
