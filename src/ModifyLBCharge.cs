/*
 * Shifts the limit break charge of the combatant the effect is applied to by a level-scaled
 * percentage. OnApply looks for a Charge on the same object and, if it finds one, registers for
 * its notifications. Each OnChargeAdded then passes the share of the charge gained since the last
 * call to DoTraitChange, so the change is spread over the charge. Without a Charge, the whole
 * change is made once when the effect is applied. The config round-trip saves and restores
 * ChangeMode.
 */
using AdvancedInspector;
using UnityEngine;

[AddComponentMenu("Card/Effects/Modify LB Charge", 0), AdvancedInspector(InspectDefaultItems = true)]
public class ModifyLBCharge : CardEffectLevelUpBase, IChargeNotify
{
    protected bool IsRepeating
    {
        get
        {
            // Holds only for a permanent effect whose charge fills at exactly 1 and that runs in
            // OverCharge mode.
            return this.permanent && (this.ChargeComponent != null) && (this.ChargeComponent.EndValue == 1f) && (this.ModMode == HealthModifier.ModificationMode.OverCharge);
        }
    }

    public override void GetConfig(ref ConfigBase o)
    {
        if (o == null) o = new ModifyLBChargeConfig();
        base.GetConfig(ref o);

        var cfg = o as ModifyLBChargeConfig;
        cfg.ChangeMode = ChangeMode;
    }

    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);
        var cfg = o as ModifyLBChargeConfig;
        ChangeMode = cfg.ChangeMode;
    }

    public override void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null)
        {
            ConfigPatchManager.Instance.ApplyConfigPatches<ModifyLBChargeConfig>(this);
        }
    }

    protected class ModifyLBChargeConfig : CardEffectLevelUpBaseConfig
    {
        public HealthModifier.ModificationMode ChangeMode;
    }

    public override string GetLevelValueDescription(int level)
    {
        return this.LevelUpData.ComputeLevelValue(level).ToString();
    }

    public override void ComputeLevelValues(int level)
    {
        // Looks in the parents first and uses the Card property only when none is found.
        Card currentCard = base.GetComponentInParent<Card>();
        if (currentCard == null)
            currentCard = Card;

        if (currentCard)
        {
            // An evolved card ignores the level argument and takes the value of the last level for
            // its rarity; for example, 5 total levels gives level 4.
            if (currentCard.EvolutionLevel > 0)
            {
                int maximumLevel = Singleton<CardManager>.Instance.GetTotalLevels(currentCard.CardRarity) - 1;
                Value = this.LevelUpData.ComputeLevelValue(maximumLevel);
            }
            else
            {
                base.ComputeLevelValues(level);
            }
        }
        else
        {
            base.ComputeLevelValues(level);
        }
    }

    public void OnChargeAdded(Charge charge_component, bool effective)
    {
        if (this.CombatantTarget == null)
            return;
        // Taking a whole unit off the last value makes the difference below count from a fresh
        // start; for example, last 1.0 and value 0.25 give a factor of 0.25.
        if (this.IsRepeating && _lastChargeValue >= 1.0f)
            _lastChargeValue--;

        // The share of the full charge gained since the last call; for example, EndValue 4 with
        // last 1 and value 2 gives 0.25.
        float decimalFactor = (charge_component.Value - _lastChargeValue) / charge_component.EndValue;

        this.DoTraitChange(decimalFactor);

        _lastChargeValue = charge_component.Value;
    }

    public override void OnApply(GameObject target)
    {
        base.OnApply(target);
        // The lookup and registration happen once, so applying the effect again doesn't register
        // it twice.
        if (this.ChargeComponent == null)
        {
            ChargeComponent = GetComponent<Charge>();
            if (null != ChargeComponent)
            {
                ChargeComponent.AddItemToNotify(this);
            }
        }

        CombatantTarget = target.GetComponent<Combatant>();

        ModMode = (ChargeComponent != null)
                       ? HealthModifier.ModificationMode.OverCharge
                       : HealthModifier.ModificationMode.SetValue;

        if (ModMode == HealthModifier.ModificationMode.OverCharge)
        {
            // The starting point for the first difference in OnChargeAdded, kept at zero or above.
            _lastChargeValue = ChargeComponent.Value;
            if (_lastChargeValue < 0f)
            {
                _lastChargeValue = 0f;
            }
        }
        else
        {
            // With no charge, the full change is applied at once.
            this.DoTraitChange(1.0f);
        }
    }

    private void DoTraitChange(float decimalFactor)
    {
        if ((this.CombatantTarget == null) ||
            (this.CombatantTarget.LimitBreakCard == null)) return;

        Charge lbCharge = this.CombatantTarget.LimitBreakCard.GetComponent<Charge>();

        if (lbCharge)
        {
            float factor = 1.0f;
            if (ChangeMode == HealthModifier.ModificationMode.OverCharge)
            {
                // For example, BaseEndValue 2 and EndValue 4 halve the change.
                factor = lbCharge.BaseEndValue / lbCharge.EndValue;
            }

            // Value is a percentage: Value 20 with factor 1 and decimalFactor 0.5 moves the charge
            // by 0.1, taken off in Modify mode and added otherwise, with the result kept between 0
            // and 1.
            if (Mode == HealthModifier.ModificationMode.Modify)
            {
                lbCharge.Value = Mathf.Clamp01(lbCharge.Value - (Value * 0.01f * factor * decimalFactor));
            }
            else
            {
                lbCharge.Value = Mathf.Clamp01(lbCharge.Value + (Value * 0.01f * factor * decimalFactor));
            }
        }
    }

    /// <summary>OverCharge scales the change by the limit break charge's base over current end value.</summary>
    public HealthModifier.ModificationMode ChangeMode = HealthModifier.ModificationMode.Undefined;

    /// <summary>Modify takes the value off the limit break charge; any other mode adds it.</summary>
    public HealthModifier.ModificationMode Mode = HealthModifier.ModificationMode.Undefined;

    /// <summary>How the change is applied, settled in OnApply: over the charge or all at once.</summary>
    protected HealthModifier.ModificationMode ModMode;

    /// <summary>
    /// The Charge that drives the gradual change; stays null when the object has none.
    /// </summary>
    protected Charge ChargeComponent;

    protected Combatant CombatantTarget;

    /// <summary>
    /// The charge value seen at the last update, used to work out how much has been gained since.
    /// </summary>
    private float _lastChargeValue;
}
