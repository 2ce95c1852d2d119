/*
 * Holds a card effect that changes card stats either by a flat amount or by a percentage, with
 * UseAbsoluteValue choosing which. The configured PercentageValue and AbsoluteValue become the
 * runtime Factor (percent divided by 100) and Value in Init, which Awake calls, and again in
 * ComputeLevelValues after levelUpData scales them for a level. The static helpers combine many
 * modifiers by adding up the Value of flat ones and the Factor of percentage ones. GetConfig and
 * LoadConfig copy the configured fields to and from a nested config object. UpdateModifiers
 * rebuilds the ModifierTypes tag list, and Match tests a card's tags against that list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[AdvancedInspector.AdvancedInspector(InspectDefaultItems = true)]
[AddComponentMenu("Card/Effects/DeckEffectors/CardStatsModifier")]
public partial class CardStatsModifier : CardEffectBase, AdvancedInspector.IDataChanged, ICardLevelUp
{
    /// <summary>
    /// Runtime fraction derived from PercentageValue, for example 25 becomes 0.25;
    /// GetCombinedFactor adds it onto 1.
    /// </summary>
    public float Factor
    {
        get
        {
            return this._Factor;
        }
        set
        {
            this._Factor = value;
        }
    }

    /// <summary>
    /// Runtime flat amount copied from AbsoluteValue; GetCombinedAbsoluteValue adds it up.
    /// </summary>
    public int Value
    {
        get
        {
            return this._Value;
        }
        set
        {
            this._Value = value;
        }
    }

    private bool IsAbsolute()
    {
        return UseAbsoluteValue;
    }

    private bool IsPercentage()
    {
        return !UseAbsoluteValue;
    }

    /// <summary>
    /// When the caller passes null, the concrete config is created here so the base class fills its
    /// shared fields into the same object. The tag list is copied into a new list, so later edits
    /// to ModifierTypes leave the saved config as it was.
    /// </summary>
    public override void GetConfig(ref global::ConfigBase o)
    {
        if (o == null)
            o = new CardStatsModifierConfig();

        base.GetConfig(ref o);

        var config = o as CardStatsModifierConfig;

        config.percentageValue = PercentageValue;
        config.absoluteValue = AbsoluteValue;
        config.useAbsoluteValue = UseAbsoluteValue;
        config.modifierTypes = new List<string>(this.ModifierTypes);
        config.levelUpData = levelUpData;
    }

    /// <summary>
    /// Expects a CardStatsModifierConfig: any other type makes the cast yield null and the field
    /// reads throw. Factor and Value are not refreshed here, so Init or ComputeLevelValues has to
    /// run afterwards for them to follow the loaded numbers.
    /// </summary>
    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);
        var config = o as CardStatsModifierConfig;

        PercentageValue = config.percentageValue;
        AbsoluteValue = config.absoluteValue;
        UseAbsoluteValue = config.useAbsoluteValue;
        ModifierTypes = new List<string>(config.modifierTypes);
        levelUpData = config.levelUpData;
    }

    public override void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null)
        {
            ConfigPatchManager.Instance.ApplyConfigPatches<CardStatsModifierConfig>(this);
        }
    }

    public event AdvancedInspector.GenericEventHandler OnDataChanged;

    public void DataChanged()
    {
    }

    /// <summary>
    /// Rebuilds ModifierTypes from the passed buff types first, then from this effect's own
    /// BuffTypes, skipping empty tags and keeping duplicates. It returns true when the new list
    /// differs in content or order. Example: the old list is ["A"], the passed types give "B" and
    /// BuffTypes gives "A", so the new list is ["B","A"] and the result is true.
    /// </summary>
    public bool UpdateModifiers(List<BuffType> buff_types)
    {
        var old_modifiers = new List<string>();
        old_modifiers.AddRange(ModifierTypes);
        ModifierTypes.Clear();

        foreach (var type in buff_types)
        {
            var tag = type.GetTag();
            if (tag != string.Empty)
            {
                ModifierTypes.Add(tag);
            }
        }

        foreach (var type in BuffTypes)
        {
            var tag = type.GetTag();
            if (tag != string.Empty)
            {
                ModifierTypes.Add(tag);
            }
        }

        bool should_recalculate = false;
        if (!ModifierTypes.SequenceEqual(old_modifiers))
        {
            should_recalculate = true;
        }
        return should_recalculate;
    }

    /// <summary>
    /// Leveled percentage for display or lookup; unlike ComputeLevelValues it changes no state.
    /// </summary>
    public float GetPercentageValue(int level)
    {
        return levelUpData.ComputeLevelValue((int)level, PercentageValue);
    }

    public int GetAbsoluteValue(int level)
    {
        return levelUpData.ComputeLevelValue((int)level, AbsoluteValue);
    }

    /// <summary>
    /// Editor defaults: a neutral Factor of 1 and no flat change.
    /// </summary>
    protected override void Reset()
    {
        base.Reset();
        _Factor = 1.0f;
        _Value = 0;
    }

    /// <summary>
    /// Only modifiers set to absolute count, and an empty list gives 0.
    /// </summary>
    public static int GetCombinedAbsoluteValue(List<CardStatsModifier> scalers)
    {
        int result = 0;
        foreach (var scaler in scalers)
        {
            if (scaler.UseAbsoluteValue)
            {
                result += scaler.Value;
            }
        }

        return result;
    }

    /// <summary>
    /// Starts at 1 and adds each percentage modifier's Factor. Example: +25% and -50% give 1 + 0.25
    /// - 0.5 = 0.75. Below zero is clamped to 0, and an empty list gives 1.
    /// </summary>
    public static float GetCombinedFactor(List<CardStatsModifier> scalers)
    {
        float result = 1.0f;
        foreach (var scaler in scalers)
        {
            if (!scaler.UseAbsoluteValue)
            {
                result += scaler.Factor;
            }
        }
        
        return Mathf.Max(0.0f, result);
    }

    /// <summary>
    /// Writes the leveled value back into the configured field, so a later call starts from that
    /// result rather than from the original value.
    /// </summary>
    public void ComputeLevelValues(int level)
    {
        if (UseAbsoluteValue)
        {
            AbsoluteValue = levelUpData.ComputeLevelValue(level, AbsoluteValue);
            Value = AbsoluteValue;
        }
        else
        {
            PercentageValue = levelUpData.ComputeLevelValue(level, PercentageValue);
            Factor = PercentageValue / 100.0f;
        }
    }

    public LevelUpData GetData()
    {
        return levelUpData;
    }

    /// <summary>
    /// Builds the leveled value as text, with a "%" suffix in percentage mode.
    /// </summary>
    public string GetLevelValueDescription(int level)
    {
        if (UseAbsoluteValue)
        {
            return levelUpData.ComputeLevelValue(level, AbsoluteValue).ToString();
        }
        else
        {
            return levelUpData.ComputeLevelValue(level, PercentageValue).ToString() + "%";
        }
    }

    protected override void Awake()
    {
        base.Awake();
        this.Init();
    }

    /// <summary>
    /// Example: PercentageValue 25 gives Factor 0.25, and AbsoluteValue 3 gives Value 3.
    /// </summary>
    public void Init()
    {
        this.Factor = (PercentageValue / 100.0f);
        this.Value = this.AbsoluteValue;
    }

    /// <summary>
    /// True when ModifierTypes is empty, which applies to every card, or when the two lists share
    /// at least one tag.
    /// </summary>
    public bool Match(List<string> modifiers)
    {
        return (ModifierTypes.Count == 0 || ModifierTypes.Intersect<string>(modifiers).Count<string>() > 0);
    }

    /// <summary>
    /// Formats the localized override with the flat value or with the percentage plus "%". If a
    /// TurnCharge or NotchCharge sits on the same object, it appends the remaining count. Without
    /// override text it falls back to the base description.
    /// </summary>
    public override string GetEffectInfo(Targeting targeting, int level, bool active, bool maxed_out = false)
    {
        if (InfoOverride != null && InfoOverride != string.Empty)
        {
            string info = string.Empty;
            if (IsAbsolute())
            {
                info = string.Format(InfoOverride.Localise(), this.AbsoluteValue);
            }
            else
            {
                info = string.Format(InfoOverride.Localise(), this.PercentageValue.ToString() + "%");
            }

            var turnCharge = GetComponent<TurnCharge>();
            var notchCharge = GetComponent<NotchCharge>();
            if (turnCharge || notchCharge)
            {
                int countMax = 0;
                int countCurrent = 0;
                string text = "TURNS";
                if (turnCharge)
                {
                    countMax = (int)turnCharge.EndValue;
                    // Remaining turns are the end value minus the counter, for example 3 - 1 = 2.
                    countCurrent = (int)(turnCharge.EndValue - turnCharge.ChargeCounter.CurrentValue);
                }
                // Checked after the turn charge, so when both components exist the notch count and
                // label win.
                if (notchCharge)
                {
                    countMax = (int)notchCharge.EndValue;
                    countCurrent = (int)(notchCharge.EndValue - notchCharge.Value);
                    text = "NOTCHES";
                }
                // The localization key becomes "TURNS_REMAINING" or "NOTCHES_REMAINING", filled
                // with the remaining count.
                return string.Format("{0}: {1}", info, string.Format((text + "_REMAINING").Localise(), countCurrent));
            }
            else
            {
                return info;
            }
        }
        return base.GetEffectInfo(targeting, level, active, false);
    }

    protected class CardStatsModifierConfig : CardEffectBase.CardEffectBaseConfig
    {
        public float percentageValue;
        public int absoluteValue;
        public bool useAbsoluteValue;
        public List<string> modifierTypes = new List<string>();
        public LevelUpData levelUpData;
    }

    /// <summary>Percent the card's stats change by, e.g. 25 for +25%.</summary>
    public float PercentageValue;

    /// <summary>Flat amount the card's stats change by, used when UseAbsoluteValue is set.</summary>
    public int AbsoluteValue;

    /// <summary>
    /// Selects flat mode (AbsoluteValue/Value) when true and percentage mode
    /// (PercentageValue/Factor) when false.
    /// </summary>
    public bool UseAbsoluteValue;

    /// <summary>The effect's own buff types, whose tags follow those passed to UpdateModifiers.</summary>
    public List<BuffType> BuffTypes = new List<BuffType>();

    /// <summary>Tags of the card stats this applies to; empty applies to all.</summary>
    public List<string> ModifierTypes = new List<string>();

    /// <summary>
    /// Scaling rules that map a base value to its value at a card level.
    /// </summary>
    public LevelUpData levelUpData = new LevelUpData();

    /// <summary>
    /// Backing store for Factor, serialized so the runtime value persists with the component.
    /// </summary>
    [SerializeField]
    private float _Factor;

    [SerializeField]
    private int _Value;
}
